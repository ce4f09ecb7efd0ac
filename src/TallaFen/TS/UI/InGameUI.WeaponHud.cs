/*
 * Drives the weapon part of the in-game HUD: it picks which grenade and firearm to show, refreshes
 * their icons, rarity tint and ammo labels, and animates a short row of bullet images. Grenade
 * selection is remembered in lastGrenadeWeaponId, which both the icon update and the quick-tap
 * equip read. UpdateWeaponHUD is throttled and compares cached ids, skin state and ammo values, so
 * it redraws the icon or the text just when something changed. Mobile button visibility depends on
 * the controls-scene bridge, the game type and the new game mode. Player preview cards are cloned
 * per team from a hidden template card and refreshed on two network event codes.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TallaFen.TS.Player;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;

namespace TallaFen.TS.UI
{
    public partial class InGameUI : MonoBehaviour {
        /// <summary>
        /// Picks the grenade in priority order: the equipped weapon if it is a grenade, then the
        /// grenade remembered by id, then the first owned grenade. Whatever is chosen is written
        /// back to lastGrenadeWeaponId, so a later tap or refresh prefers the same grenade.
        /// </summary>
        private void UpdateGrenadeHudIcon() {
            if (CurrentGrenadeIcon == null || PlayerWeaponManager.instance == null)
                return;
            PlayerWeaponManager weaponManager = PlayerWeaponManager.instance;
            PlayerWeapon selectedGrenade = null;
            if (weaponManager.CurrentWeapon != null) {
                PlayerWeapon currentPw = weaponManager.CurrentWeapon.GetComponent<PlayerWeapon>();
                if (currentPw != null && GrenadeUtil.IsGrenadeWeapon(currentPw))
                    selectedGrenade = currentPw;
            }
            // A negative id means no grenade has been remembered yet. The cached component is
            // checked again because the id may no longer resolve to a grenade.
            if (selectedGrenade == null && lastGrenadeWeaponId >= 0) {
                PlayerWeapon cachedPw = weaponManager.GetWeaponComponentById(lastGrenadeWeaponId);
                if (cachedPw != null && GrenadeUtil.IsGrenadeWeapon(cachedPw))
                    selectedGrenade = cachedPw;
            }
            if (selectedGrenade == null)
                selectedGrenade = weaponManager.GetFirstOwnedGrenadeWeapon();
            if (selectedGrenade != null)
                lastGrenadeWeaponId = selectedGrenade.WeaponID;
            GameManager gm = GameManager.instance;
            // The WeaponID is range-checked before it is used as an index into AllGameWeapons.
            if (selectedGrenade == null || gm == null || gm.AllGameWeapons == null || selectedGrenade.WeaponID < 0 ||
                selectedGrenade.WeaponID >= gm.AllGameWeapons.Length)
                return;
            // Comparing the instance id, and not just WeaponID, tells apart two objects of the
            // same weapon type. Example: same instance, skin 12 on both calls and a sprite already
            // set means an early return with no redraw.
            int instanceId = ((Object)selectedGrenade).GetInstanceID();
            int skinId = selectedGrenade.CurrentWeaponSkinID;
            if (instanceId == lastGrenadeIconWeaponInstanceId && skinId == lastGrenadeIconSkinId && CurrentGrenadeIcon.sprite != null)
                return;
            lastGrenadeIconWeaponInstanceId = instanceId;
            lastGrenadeIconSkinId = skinId;
            Weapon grenadeWeaponData = gm.AllGameWeapons[selectedGrenade.WeaponID];
            if (grenadeWeaponData != null) {
                CurrentGrenadeIcon.sprite = grenadeWeaponData.GetIconLine();
                CurrentGrenadeIcon.color = ResolveGrenadeSkinTint(selectedGrenade);
            }
        }

        /// <summary>
        /// Gives plain white for no skin (a negative id) or a skin that WeaponSkinVisual cannot
        /// resolve; otherwise it uses the rarity color of the resolved skin.
        /// </summary>
        private Color ResolveGrenadeSkinTint(PlayerWeapon grenade) {
            if (grenade == null || grenade.CurrentWeaponSkinID < 0)
                return Color.white;
            WeaponSkinVisual.Resolved resolved = WeaponSkinVisual.Resolve(grenade.CurrentWeaponSkinID);
            if (!resolved.found)
                return Color.white;
            return GetRarityColor(resolved.rarity);
        }

        /// <summary>
        /// A tap while a grenade is already in hand does nothing. If no grenade is owned, it
        /// returns before looking at the remembered one. Otherwise it re-equips the remembered
        /// grenade by its inventory index, or falls back to equipping by the kind of the first
        /// owned grenade.
        /// </summary>
        private void OnGrenadeIconQuickTap() {
            if (PlayerWeaponManager.instance?.CurrentWeapon == null)
                return;
            PlayerWeapon currentPw = PlayerWeaponManager.instance.CurrentWeapon.GetComponent<PlayerWeapon>();
            if (currentPw != null && GrenadeUtil.IsGrenadeWeapon(currentPw))
                return;
            PlayerWeaponManager weaponManager = PlayerWeaponManager.instance;
            PlayerWeapon firstGrenade = weaponManager.GetFirstOwnedGrenadeWeapon();
            if (firstGrenade == null)
                return;
            PlayerWeapon selectedPw = weaponManager.GetWeaponComponentById(lastGrenadeWeaponId);
            if (selectedPw != null && GrenadeUtil.IsGrenadeWeapon(selectedPw)) {
                // EquipWeapon takes a position in PlayerInventory, so the grenade's GameObject is
                // looked up there first.
                int selectedIndex = weaponManager.PlayerInventory.IndexOf(((Component)selectedPw).gameObject);
                weaponManager.EquipWeapon(selectedIndex);
                return;
            }
            weaponManager.EquipGrenadeByKind(GrenadeUtil.GetKind(firstGrenade));
        }

        /// <summary>
        /// PC mode maps keys 4, 5 and 6 to Flash, HE and Smoke, and does nothing while player
        /// controls are frozen. Each key is tested on its own, in that order, so one call can issue
        /// more than one equip.
        /// </summary>
        private void HandleGrenadeHotkeys() {
            if (PlayerInputManager.instance == null || !PlayerInputManager.instance.IsUsingPCMode() ||
                PlayerInputManager.instance.FreezePlayerControls)
                return;
            if (PlayerWeaponManager.instance == null)
                return;
            if (PlayerInputManager.PcKeyDown(KeyCode.Alpha4))
                PlayerWeaponManager.instance.EquipGrenadeByKind(GrenadeKind.Flash);
            if (PlayerInputManager.PcKeyDown(KeyCode.Alpha5))
                PlayerWeaponManager.instance.EquipGrenadeByKind(GrenadeKind.HE);
            if (PlayerInputManager.PcKeyDown(KeyCode.Alpha6))
                PlayerWeaponManager.instance.EquipGrenadeByKind(GrenadeKind.Smoke);
        }
        
        /// <summary>
        /// The dead check runs before the throttle, so while dead the timestamp is not advanced.
        /// When called every frame, the rest runs at most once per WEAPON_HUD_UPDATE_INTERVAL
        /// seconds.
        /// </summary>
        private void UpdateWeaponHUD() {
            if (IsLocalPlayerActuallyDead())
                return;
            if (Time.time - lastWeaponHUDUpdateTime < WEAPON_HUD_UPDATE_INTERVAL)
                return;
            lastWeaponHUDUpdateTime = Time.time;
            
            if (PlayerWeaponManager.instance == null || PlayerWeaponManager.instance.CurrentWeapon == null)
                return;
                
            PlayerWeapon playerWeapon = PlayerWeaponManager.instance.CurrentWeapon.GetComponent<PlayerWeapon>();
            if (playerWeapon == null) return;
            
            // cachedCurrentWeapon keeps the weapon actually in hand, even when the HUD below shows
            // a different weapon.
            cachedCurrentWeapon = playerWeapon;
            
            // While a grenade is held, the icon and ammo show the equipped firearm if there is
            // one; without a firearm they show the grenade itself.
            PlayerWeapon hudWeaponSource = playerWeapon;
            if (GrenadeUtil.IsGrenadeWeapon(playerWeapon)) {
                PlayerWeapon equippedFirearm = PlayerWeaponManager.instance.GetEquippedFirearmWeapon();
                if (equippedFirearm != null)
                    hudWeaponSource = equippedFirearm;
            }
            int rarityWeaponInstanceId = ((Object)hudWeaponSource).GetInstanceID();
            int raritySkinId = hudWeaponSource.CurrentWeaponSkinID;
            bool rarityHasAuthoritativeSkinState = hudWeaponSource.HasAuthoritativeSkinState;
            bool weaponChanged = hudWeaponSource.WeaponID != cachedLastWeaponID;
            // A change of weapon id, object, skin id or authoritative-skin flag counts as a switch
            // and rebuilds the icon and rarity color. The ammo caches are set to -1 so the ammo
            // comparison below cannot match. Example: moving from a rifle at 30/2 to a pistol also
            // at 30/2 would otherwise leave its labels unwritten.
            if (weaponChanged || rarityWeaponInstanceId != cachedRarityWeaponInstanceId ||
                raritySkinId != cachedRaritySkinId ||
                rarityHasAuthoritativeSkinState != cachedRarityHasAuthoritativeSkinState) {
                cachedLastWeaponID = hudWeaponSource.WeaponID;
                cachedRarityWeaponInstanceId = rarityWeaponInstanceId;
                cachedRaritySkinId = raritySkinId;
                cachedRarityHasAuthoritativeSkinState = rarityHasAuthoritativeSkinState;
                cachedLastAmmoAmount = -1;
                cachedLastClipsAmount = -1;
                UpdateWeaponIcon(hudWeaponSource.WeaponID, hudWeaponSource);
            }

            // Melee / knife: no ammo or clips HUD — clear labels and hide ammo icon container.
            if (hudWeaponSource.WeaponType1 == WeaponClass.Melee) {
                if (AmmoCountText != null && AmmoCountText.text != "∞")
                    AmmoCountText.text = "∞";
                if (ClipsCountText != null && ClipsCountText.text != "")
                    ClipsCountText.text = "";
                if (AmmoContainer != null && AmmoContainer.gameObject.activeSelf)
                    AmmoContainer.gameObject.SetActive(false);
                return;
            }

            if (AmmoContainer != null && !AmmoContainer.gameObject.activeSelf)
                AmmoContainer.gameObject.SetActive(true);
            
            // Leaves the labels untouched when neither the rounds in the clip nor the clip count
            // changed since the last write.
            if (hudWeaponSource.Ammoleft == cachedLastAmmoAmount && hudWeaponSource.Clips == cachedLastClipsAmount)
                return;
            
            cachedLastAmmoAmount = hudWeaponSource.Ammoleft;
            cachedLastClipsAmount = hudWeaponSource.Clips;
            
            // The second label shows whole clips times clip size, e.g. 3 clips of 30 give 90,
            // rather than the rounds in the current clip.
            int totalAmmo = hudWeaponSource.Clips * hudWeaponSource.ClipSize;
            
            if (AmmoCountText != null) {
                AmmoCountText.text = string.Format("{0}", hudWeaponSource.Ammoleft);
                
                // The ammo text takes a team color for red or blue and stays white for other teams
                // or when there is no GameManager.
                Color ammoTextColor = Color.white; // Белый по умолчанию
                
                if (GameManager.instance != null) {
                    if (GameManager.instance.CurrentTeam == MultiplayerTeams.Team.red)
                        ammoTextColor = new Color(0.9607843f, 0.64705884f, 0.3372549f);
                    else if (GameManager.instance.CurrentTeam == MultiplayerTeams.Team.blue)
                        ammoTextColor = new Color(0.57254905f, 0.72156864f, 1f);
                }
                
                AmmoCountText.color = ammoTextColor;
                // Size and style are set again on every ammo change, so they override whatever the
                // label had before.
                AmmoCountText.fontSize = 56;
                AmmoCountText.fontStyle = FontStyle.Bold;
            }
            
            if (ClipsCountText != null) {
                ClipsCountText.text = string.Format("{0}", totalAmmo);
                ClipsCountText.color = Color.white;
                ClipsCountText.fontSize = 39;
                ClipsCountText.fontStyle = FontStyle.Normal;
            }
            
            // The bullet row is driven by Ammoleft, the rounds left in the clip.
            UpdateAmmoVisuals(hudWeaponSource.Ammoleft, hudWeaponSource.ClipSize);
        }
        
        /// <summary>
        /// An out-of-range id clears the icon sprite but still runs the rarity update, so the
        /// rarity color is reset for the unknown weapon.
        /// </summary>
        private void UpdateWeaponIcon(int weaponID, PlayerWeapon weaponState) {
            if (CurrentWeaponIcon == null || GameManager.instance == null) return;
            
            if (weaponID < 0 || weaponID >= GameManager.instance.AllGameWeapons.Length) {
                CurrentWeaponIcon.sprite = null;
                UpdateWeaponRarityColor(weaponID, weaponState);
                return;
            }
            
            Weapon wpn = GameManager.instance.AllGameWeapons[weaponID];
            if (wpn != null) 
                CurrentWeaponIcon.sprite = wpn.GetIconLine();
            else
                CurrentWeaponIcon.sprite = null;
            
            UpdateWeaponRarityColor(weaponID, weaponState);
        }

        /// <summary>
        /// Rarity color is chosen in this order: the equipped skin when WeaponSkinVisual resolves
        /// it, then the skin listed in Inventory.allowedSkins for this weapon id, then
        /// half-transparent white. When the weapon reports an authoritative skin state, the
        /// inventory lookup is skipped.
        /// </summary>
        private void UpdateWeaponRarityColor(int weaponID, PlayerWeapon weaponState) {
            if (CurrentWeaponRarityColor == null) return;

            Skin skin = null;
            int equippedSkinId = -1;
            bool usePurchaseSettingsFallback = false;
            // The weapon state counts only if its WeaponID matches; otherwise the skin id stays -1
            // and the resolve step is skipped.
            if (weaponState != null && weaponState.WeaponID == weaponID) {
                equippedSkinId = weaponState.CurrentWeaponSkinID;
                usePurchaseSettingsFallback = weaponState.HasAuthoritativeSkinState;
            }

            if (equippedSkinId >= 0) {
                WeaponSkinVisual.Resolved resolved = WeaponSkinVisual.Resolve(equippedSkinId);
                if (resolved.found) {
                    CurrentWeaponRarityColor.color = GetRarityColor(resolved.rarity);
                    return;
                }
            }

            // TryGetValue leaves skin null when the id is missing, which leads to the neutral
            // color below.
            if (!usePurchaseSettingsFallback && Inventory.instance != null)
                Inventory.instance.allowedSkins.TryGetValue(weaponID, out skin);

            if (skin != null) {
                CurrentWeaponRarityColor.color = GetRarityColor(skin.rarity);
            } else {
                // White at half alpha marks a weapon with no known skin.
                CurrentWeaponRarityColor.color = new Color(1f, 1f, 1f, 0.5f);
            }
        }

        private Color GetRarityColor(Rarity rarity) {
            return RarityColors.For(rarity);
        }
        
        /// <summary>
        /// Shows one image per round, capped at five. Example: 30 rounds give 5 images and 2 rounds
        /// give 2. At 3 or fewer rounds the images move toward the low-ammo color.
        /// </summary>
        private void UpdateAmmoVisuals(int currentAmmo, int clipSize) {
            if (AmmoContainer == null) return;
            
            // On a first build, with nothing counted or created yet, the container's first child
            // becomes the clone template and is hidden.
            if (lastAmmoCount == 0 && ammoImages.Count == 0 && AmmoContainer.childCount > 0) {
                AmmoPrefab = AmmoContainer.GetChild(0).gameObject;
                AmmoPrefab.SetActive(false);
            }
            
            int targetImages = Mathf.Min(currentAmmo, 5);
            
            if (currentAmmo != lastAmmoCount) {
                // Each coroutine removes its list entry before its first yield, so Count drops
                // right away and this loop ends while the shrink animations keep playing.
                while (ammoImages.Count > targetImages) {
                    StartCoroutine(RemoveAmmoImageWithAnimation(ammoImages.Count - 1));
                }
                
                while (ammoImages.Count < targetImages) {
                    AddAmmoImage();
                }
                
                // Storing the count means the row is rebuilt just when the round count changes;
                // the color blend below still runs on every call.
                lastAmmoCount = currentAmmo;
            }
            
            // Lerping by deltaTime times 5 moves each image part of the way to the target per
            // call, so the color fades in over several updates instead of snapping.
            Color ammoColor = currentAmmo <= 3 ? ammoLowColor : ammoNormalColor;
            for (int i = 0; i < ammoImages.Count; i++) {
                if (ammoImages[i] != null) {
                    ammoImages[i].color = Color.Lerp(ammoImages[i].color, ammoColor, Time.deltaTime * 5);
                }
            }
        }
        
        /// <summary>
        /// Clones the template when one was found, or else builds a bare GameObject with an Image.
        /// The new image starts at the normal color and is appended at the end of the list, the
        /// same end that removals take from.
        /// </summary>
        private void AddAmmoImage() {
            if (AmmoContainer == null) return;
            
            GameObject ammoObj;
            if (AmmoPrefab != null) {
                ammoObj = Instantiate(AmmoPrefab, AmmoContainer);
                ammoObj.SetActive(true);
            } else {
                ammoObj = new GameObject("AmmoIcon", typeof(Image));
                ammoObj.transform.SetParent(AmmoContainer);
                ammoObj.transform.localScale = Vector3.one;
            }
            
            Image ammoImage = ammoObj.GetComponent<Image>();
            if (ammoImage != null) {
                ammoImage.color = ammoNormalColor;
                ammoImages.Add(ammoImage);
            }
        }
        
        /// <summary>
        /// Shrinks the image to zero scale and fades its alpha over 0.2 seconds, then destroys it.
        /// Example: after 0.1 s, t is 0.5, so the scale is half of the start and alpha is 0.5. The
        /// loop stops early if the image is destroyed elsewhere.
        /// </summary>
        private System.Collections.IEnumerator RemoveAmmoImageWithAnimation(int index) {
            if (index < 0 || index >= ammoImages.Count) yield break;
            
            Image image = ammoImages[index];
            // Removal from the list happens at once, so later calls see the new count while the
            // old image is still animating.
            ammoImages.RemoveAt(index);
            
            if (image == null) yield break;
            
            RectTransform rectTransform = image.GetComponent<RectTransform>();
            float duration = 0.2f;
            float elapsed = 0;
            Vector3 startScale = rectTransform.localScale;
            
            while (elapsed < duration && image != null) {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                rectTransform.localScale = Vector3.Lerp(startScale, Vector3.zero, t);
                image.color = new Color(image.color.r, image.color.g, image.color.b, 1 - t);
                yield return null;
            }
            
            if (image != null)
                Destroy(image.gameObject);
        }
        
        /// <summary>
        /// Zeroing lastAmmoCount forces a rebuild, and clipSize is passed as the round count so the
        /// row refills as if the clip were full. Example: clipSize 30 rebuilds 5 images; clipSize 0
        /// leaves the row unchanged.
        /// </summary>
        public void ResetAmmoVisuals(int clipSize) {
            lastAmmoCount = 0;
            UpdateAmmoVisuals(clipSize, clipSize);
        }

        /// <summary>
        /// Mobile controls are on when requested and the controls-scene bridge is off. The grenade
        /// button appears only in TDM, the shop button is hidden in the new game mode, and the drop
        /// button is hidden both in TDM and in the new mode. In bridge mode, the legacy buttons are
        /// then hidden by force.
        /// </summary>
        public void SetMobileButtonsActive(bool active) {
            bool mobileControlsActive = active && !useControlsSceneBridge;
            bool newGameMode2027Active = GameManager.instance != null && GameManager.instance.IsNew2027GameMode();
            if (!useControlsSceneBridge && PlayerInputManager.instance != null && PlayerInputManager.instance.inputMobile != null) {
                PlayerInputManager.instance.inputMobile.SetButtonsActive(mobileControlsActive);
            }
            if (GrenadeButton != null)
                GrenadeButton.gameObject.SetActive(mobileControlsActive && GameManager.instance != null &&
                    GameManager.instance.CurrentGameType != null &&
                    GameManager.instance.CurrentGameType.GameTypeLoadName == "TDM");
            if (ShopOpenButton != null)
                ShopOpenButton.gameObject.SetActive(mobileControlsActive && !newGameMode2027Active);
            // Turning controls off also hides any mobile pickup prompt shown by WeaponDropManager.
            if (!mobileControlsActive && WeaponDropManager.Instance != null)
                WeaponDropManager.Instance.SetMobilePickupVisible(false, null);
            if (WeaponDropButton != null) {
                bool tdm = GameManager.instance != null && GameManager.instance.CurrentGameType != null &&
                    GameManager.instance.CurrentGameType.GameTypeLoadName == "TDM";
                WeaponDropButton.gameObject.SetActive(mobileControlsActive && !tdm && !newGameMode2027Active);
            }
            // This method never shows the defuse button; it only hides it. The held flag is
            // cleared along with it so a press in progress does not stay counted as held.
            if (DefuseButton != null && !mobileControlsActive) {
                _mobileDefuseHeld = false;
                DefuseButton.gameObject.SetActive(false);
            }
            if (useControlsSceneBridge) {
                ForceHideLegacyHudButtonsForControlsScene();
            }
        }

        /// <summary>
        /// Returns at once outside bridge mode, so calling it elsewhere changes nothing then.
        /// </summary>
        private void ForceHideLegacyHudButtonsForControlsScene() {
            if (!useControlsSceneBridge) {
                return;
            }

            DisableLegacyAimButton();
            SetInactiveIfActive(GrenadeButton != null ? GrenadeButton.gameObject : null);
            SetInactiveIfActive(WeaponPickupButton != null ? WeaponPickupButton.gameObject : null);
            SetInactiveIfActive(WeaponDropButton != null ? WeaponDropButton.gameObject : null);
            SetInactiveIfActive(ShopOpenButton != null ? ShopOpenButton.gameObject : null);
            SetInactiveIfActive(DefuseButton != null ? DefuseButton.gameObject : null);
        }

        /// <summary>
        /// Null targets and objects that are already inactive are skipped.
        /// </summary>
        private static void SetInactiveIfActive(GameObject target) {
            if (target != null && target.activeSelf) {
                target.SetActive(false);
            }
        }

        public bool IsMobileDefuseHeld => _mobileDefuseHeld;

        /// <summary>
        /// Releasing also hides the defuse button; pressing sets the flag but does not show the
        /// button.
        /// </summary>
        public void SetMobileDefuseHeld(bool held)
        {
            _mobileDefuseHeld = held;
            if (!held && DefuseButton != null)
                DefuseButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// The button starts invisible and ignores input through a CanvasGroup with zero alpha and
        /// no raycast blocking, and it is deactivated. PointerDown sets the held flag; PointerUp
        /// and PointerExit clear it, so dragging a finger off the button ends the hold.
        /// </summary>
        private void SetupMobileDefuseButton()
        {
            if (DefuseButton == null)
                return;
            CanvasGroup _cg = DefuseButton.GetComponent<CanvasGroup>();
            if (_cg == null)
                _cg = DefuseButton.gameObject.AddComponent<CanvasGroup>();
            _cg.alpha = 0f;
            _cg.blocksRaycasts = false;
            _cg.interactable = false;
            DefuseButton.gameObject.SetActive(false);

            EventTrigger trigger = DefuseButton.gameObject.GetComponent<EventTrigger>();
            if (trigger == null)
                trigger = DefuseButton.gameObject.AddComponent<EventTrigger>();

            EventTrigger.Entry downEntry = new EventTrigger.Entry();
            downEntry.eventID = EventTriggerType.PointerDown;
            downEntry.callback.AddListener((BaseEventData _) => { _mobileDefuseHeld = true; });
            trigger.triggers.Add(downEntry);

            EventTrigger triggerRef = DefuseButton.gameObject.GetComponent<EventTrigger>();

            EventTrigger.Entry upEntry = new EventTrigger.Entry();
            upEntry.eventID = EventTriggerType.PointerUp;
            upEntry.callback.AddListener((BaseEventData _) => { _mobileDefuseHeld = false; });
            triggerRef.triggers.Add(upEntry);

            EventTrigger.Entry exitEntry = new EventTrigger.Entry();
            exitEntry.eventID = EventTriggerType.PointerExit;
            exitEntry.callback.AddListener((BaseEventData _) => { _mobileDefuseHeld = false; });
            triggerRef.triggers.Add(exitEntry);
        }

        /// <summary>
        /// The first PlayerPreviewCard under the red container serves as a hidden template for
        /// every clone. The method subscribes to network events, creates a card for each room
        /// player, bots included, who has a team, and then calls OnPlayerListSynced.
        /// </summary>
        private void InitializePlayerPreviewCards() {
            if (PlayerPreviewContainerRed == null) {
                Debug.LogError("[PLAYERCARDMINI] ❌ PlayerPreviewContainerRed не найден! Установите контейнер в Inspector.");
                return;
            }
            
            if (originalCard == null) {
                originalCard = PlayerPreviewContainerRed.GetComponentInChildren<PlayerPreviewCard>();
            }
            
            if (originalCard == null) {
                Debug.LogError("[PLAYERCARDMINI] ❌ Оригинальная карточка не найдена в контейнере красной команды!");
                return;
            }
            
            originalCard.gameObject.SetActive(false);
            
            MultiplayerNetwork.OnEventCall += OnPhotonEvent;
            
            // ToArray iterates over a snapshot, so changes to the player collection during card
            // creation do not disturb the loop.
            foreach (MultiplayerPlayer p in CollectRoomPlayersIncludingBots().ToArray()) {
                MultiplayerTeams.Team pTeam = p.GetTeam();
                if (pTeam != MultiplayerTeams.Team.none && !playerPreviewCards.ContainsKey(p.ID)) {
                    CreatePlayerPreviewCard(p, pTeam);
                }
            }

            OnPlayerListSynced();
        }
        /// <summary>
        /// Both the alive and the dead event codes trigger a full refresh of every card; other
        /// codes are ignored.
        /// </summary>
        private void OnPhotonEvent(byte eventCode, object content, int senderID) {
            const byte PLAYER_ALIVE_EVENT = 253;
            const byte PLAYER_DEAD_EVENT = 254;
            
            if (eventCode == PLAYER_ALIVE_EVENT) {
                RefreshAllPlayerPreviewCards();
                return;
            }
            else if (eventCode == PLAYER_DEAD_EVENT) {
                RefreshAllPlayerPreviewCards();
                return;
            }
        }
        /// <summary>
        /// A player who already has a card gets a refresh instead of a duplicate. Any team other
        /// than red goes into the blue container. A new card is initialized with a cached or
        /// default avatar, and then its avatar load and life state are synced.
        /// </summary>
        public void CreatePlayerPreviewCard(MultiplayerPlayer player, MultiplayerTeams.Team team) {
            if (player == null) {
                Debug.LogError("[PLAYERCARDMINI] ❌❌❌ ОШИБКА: player = null!");
                return;
            }
            
            if (originalCard == null) {
                Debug.LogError("[PLAYERCARDMINI] ❌❌❌ ОШИБКА: originalCard = null!");
                return;
            }
            
            Transform container = team == MultiplayerTeams.Team.red ? PlayerPreviewContainerRed : PlayerPreviewContainerBlue;
            if (container == null) {
                Debug.LogError($"[PLAYERCARDMINI] ❌❌❌ ОШИБКА: Контейнер не найден для команды {team}!");
                return;
            }
            
            if (playerPreviewCards.TryGetValue(player.ID, out PlayerPreviewCard existingCard)) {
                existingCard.UpdateTeammateStatus();
                EnsurePreviewCardAvatarLoaded(player, existingCard);
                return;
            }
            
            int teamCardCount = 0;
            foreach (var teamCard in playerPreviewCards.Values) {
                if (teamCard != null && teamCard.GetTeam() == team)
                    teamCardCount++;
            }
            
            // Teams are capped at five cards. Example: with four red cards a fifth is created, and
            // any further red player gets none. Null entries in the dictionary are not counted.
            if (teamCardCount >= 5) {
                return;
            }
            
            GameObject copyObj = Instantiate(originalCard.gameObject, container);
            copyObj.name = $"Card_{player.NickName}_{player.ID}";
            
            PlayerPreviewCard card = copyObj.GetComponent<PlayerPreviewCard>();
            if (card == null) {
                Debug.LogError("[PLAYERCARDMINI] ❌❌❌ ОШИБКА: PlayerPreviewCard скрипт не найден на копии!");
                Destroy(copyObj);
                return;
            }
            
            Sprite previewAvatar = GetPreviewAvatarForCard(player);
            card.Initialize(player.ID, player, team, previewAvatar);
            copyObj.SetActive(true);

            // The card is registered under player.ID before the avatar load and life sync, so a
            // lookup by id finds it afterward.
            playerPreviewCards[player.ID] = card;
            EnsurePreviewCardAvatarLoaded(player, card);
            SyncPreviewCardLifeState(player, card);
        }

        /// <summary>
        /// Does nothing when the player has no card or cannot be found in the room.
        /// </summary>
        public void UpdatePreviewCardAvatarUrl(int playerId, string avatarUrl) {
            if (!playerPreviewCards.TryGetValue(playerId, out PlayerPreviewCard card))
                return;

            MultiplayerPlayer player = FindPhotonPlayerById(playerId);
            if (player == null)
                return;

            EnsurePreviewCardAvatarLoaded(player, card);
        }

        /// <summary>
        /// An avatar counts as loadable when the URL starts with "http" (an ordinal, case-sensitive
        /// match, which also covers https) or when the user id is positive.
        /// </summary>
        private bool PreviewAvatarWillLoad(MultiplayerPlayer player) {
            if (player == null) {
                return false;
            }

            string avatarUrl = GetAvatarUrlFromPhotonPlayer(player);
            if (!string.IsNullOrEmpty(avatarUrl) && avatarUrl.StartsWith("http", System.StringComparison.Ordinal)) {
                return true;
            }

            return GetUserIdFromPhotonPlayer(player) > 0;
        }

        /// <summary>
        /// Lookup order is the versioned avatar cache (user id, version and URL), then the local
        /// spawnCardAvatarCache by URL, then the shared image cache under the "avatar_" prefix. A
        /// hit in the shared cache is copied into the local one. Without a URL the result is null,
        /// even when there is a user id.
        /// </summary>
        private Sprite TryGetCachedPreviewAvatar(MultiplayerPlayer player) {
            if (player == null) {
                return null;
            }

            string avatarUrl = GetAvatarUrlFromPhotonPlayer(player);
            int userId = GetUserIdFromPhotonPlayer(player);
            int avatarVersion = GetAvatarVersionFromPhotonPlayer(player);
            if (!string.IsNullOrEmpty(avatarUrl)) {
                if (userId > 0 &&
                    UnifiedImageCache.TryGetAvatarSprite(userId, avatarVersion, avatarUrl, out Sprite versionedSprite)) {
                    return versionedSprite;
                }

                Sprite cardCacheSprite;
                if (spawnCardAvatarCache.TryGetValue(avatarUrl, out cardCacheSprite)) {
                    return cardCacheSprite;
                }

                Sprite anyAvatarSprite;
                if (UnifiedImageCache.TryGetSprite(avatarUrl, out anyAvatarSprite, "avatar_")) {
                    spawnCardAvatarCache[avatarUrl] = anyAvatarSprite;
                    return anyAvatarSprite;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Falls back to DefaultPlayerAvatarSprite when no cache holds the avatar.
        /// </summary>
        private Sprite GetPreviewAvatarForCard(MultiplayerPlayer player) {
            Sprite cached = TryGetCachedPreviewAvatar(player);
            if (cached != null) {
                return cached;
            }

            return DefaultPlayerAvatarSprite;
        }

        /// <summary>
        /// The key is the avatar URL, else "uid:" plus the user id, else "pid:" plus the room id.
        /// The prefixes keep the two id kinds apart. Example: no URL and user id 42 give "uid:42";
        /// no URL, user id 0 and player ID 7 give "pid:7".
        /// </summary>
        private static string GetPreviewAvatarLoadKey(MultiplayerPlayer player) {
            if (player == null) {
                return "";
            }

            string avatarUrl = GetAvatarUrlFromPhotonPlayer(player);
            if (!string.IsNullOrEmpty(avatarUrl)) {
                return avatarUrl;
            }

            int userId = GetUserIdFromPhotonPlayer(player);
            return userId > 0 ? $"uid:{userId}" : $"pid:{player.ID}";
        }
    }
}

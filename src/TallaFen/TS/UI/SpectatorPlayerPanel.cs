/*
 * Shows the spectated player's name, id, health, armor and loadout, and lets the viewer step to
 * the previous or next player through BombModeUIController. SetTarget swaps the player, restarts
 * the avatar load and redraws; Update then redraws every frame while the target still exists. Each
 * loadout slot draws on two sources: PlayerWeapon components in the local PlayerWeaponManager
 * inventory, and the inventory arrays synced on PlayerThirdPersonController. The third-person
 * equipped weapon id wins for whichever slot it belongs to. Weapon ids are classified by indexing
 * GameManager's weapon table, so an id outside that table fails every slot test.
 */
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TallaFen.TS.UI
{
    public class SpectatorPlayerPanel : MonoBehaviour
    {
        public Text NameText;
        public Text PlayerIdText;
        public Image Avatar;
        public Text HP_Text, Armor_Text;
        public Image Border_Hp;
        public Button PreviousButton, NextButton;

        public GameObject PrimaryWeapon;
        public Image PrimaryWeapon_icon;
        public Text PrimaryWeapon_MagazineAmmo, PrimaryWeapon_RestAmmo;
        public GameObject SecondaryWeapon;
        public Image SecondaryWeapon_icon;
        public Text SecondaryWeapon_MagazineAmmo, SecondaryWeapon_RestAmmo;
        public GameObject Knife;
        public Image Knife_icon;

        public GameObject HE, Flash, Smoke, Bomb;

        /// <summary>
        /// Player being shown; while null or destroyed, Refresh hides every loadout root.
        /// </summary>
        private PlayerStats target;
        private Coroutine avatarRoutine;
        /// <summary>
        /// Incremented on every SetTarget and OnDisable and passed to each avatar coroutine.
        /// </summary>
        private int avatarToken = 0;
        /// <summary>
        /// Cached controller; ResolveSpectatorController retries the lookup if it is still null.
        /// </summary>
        private BombModeUIController spectatorController;

        /// <summary>
        /// Used for the name, HP, armor and magazine texts; any team other than red or blue gets
        /// NeutralColor.
        /// </summary>
        private static readonly Color RedTeamColor = new Color32(245, 165, 86, 255);
        private static readonly Color BlueTeamColor = new Color32(146, 184, 255, 255);
        private static readonly Color NeutralColor = Color.white;

        private void Awake()
        {
            // Resolved once here and looked up again on a click if it was not found yet.
            spectatorController = BombModeUIController.Resolve();
            if (PreviousButton != null) PreviousButton.onClick.AddListener(OnPreviousClicked);
            if (NextButton != null) NextButton.onClick.AddListener(OnNextClicked);
        }

        private void OnDestroy()
        {
            // Removes the same listeners Awake added, so the buttons stop calling into this panel
            // once it is destroyed.
            if (PreviousButton != null) PreviousButton.onClick.RemoveListener(OnPreviousClicked);
            if (NextButton != null) NextButton.onClick.RemoveListener(OnNextClicked);
        }

        private void OnPreviousClicked()
        {
            ResolveSpectatorController()?.SpectatorPrevious();
        }

        private void OnNextClicked()
        {
            ResolveSpectatorController()?.SpectatorNext();
        }

        private BombModeUIController ResolveSpectatorController()
        {
            if (spectatorController == null)
            {
                spectatorController = BombModeUIController.Resolve();
            }

            return spectatorController;
        }

        /// <summary>
        /// The token is bumped and the running avatar coroutine is stopped before a new one starts.
        /// The image is reset to the default sprite, so the previous player's picture does not
        /// remain while the new one loads. A player without a PhotonView keeps the default avatar.
        /// </summary>
        public void SetTarget(PlayerStats player)
        {
            target = player;
            avatarToken++;

            if (avatarRoutine != null)
            {
                StopCoroutine(avatarRoutine);
                avatarRoutine = null;
            }

            if (Avatar != null)
            {
                Avatar.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
            }

            if (target != null && target.PlayerPhotonView != null)
            {
                avatarRoutine = StartCoroutine(LoadAvatar(target.PlayerPhotonView.owner, avatarToken));
            }

            // For null, the texts, HP fill and avatar are blanked here, and the Refresh call below
            // hides the loadout roots.
            if (target == null)
            {
                ClearPlayerDisplay();
            }

            Refresh();
        }

        private void ClearPlayerDisplay()
        {
            if (NameText != null)
            {
                NameText.text = "";
            }

            if (PlayerIdText != null)
            {
                PlayerIdText.text = "";
            }

            if (HP_Text != null)
            {
                HP_Text.text = "";
            }

            if (Armor_Text != null)
            {
                Armor_Text.text = "";
            }

            if (Border_Hp != null)
            {
                Border_Hp.fillAmount = 0f;
            }

            if (Avatar != null)
            {
                Avatar.sprite = UnifiedImageCache.GetDefaultAvatarSprite();
            }
        }

        /// <summary>
        /// Enables or disables both navigation buttons together.
        /// </summary>
        public void SetNavigationInteractable(bool interactable)
        {
            if (PreviousButton != null) PreviousButton.interactable = interactable;
            if (NextButton != null) NextButton.interactable = interactable;
        }

        /// <summary>
        /// Dropping the target stops Update from redrawing until SetTarget is called again.
        /// </summary>
        private void OnDisable()
        {
            target = null;
            avatarToken++;
        }

        private void Update()
        {
            // Unity's implicit bool check is false for a destroyed object, so a player destroyed
            // while being spectated is no longer redrawn.
            if (target != null && target)
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            // Only the loadout roots are hidden here; the texts keep their last values unless
            // ClearPlayerDisplay ran.
            if (target == null || !target)
            {
                SetRootActive(PrimaryWeapon, false);
                SetRootActive(SecondaryWeapon, false);
                SetRootActive(HE, false);
                SetRootActive(Flash, false);
                SetRootActive(Smoke, false);
                SetRootActive(Knife, false);
                SetRootActive(Bomb, false);
                return;
            }

            MultiplayerPlayer owner = target.PlayerPhotonView != null ? target.PlayerPhotonView.owner : null;
            Color teamColor = ResolveTeamColor(target, owner);

            if (NameText != null)
            {
                NameText.text = owner != null ? owner.NickName : "-";
            }

            if (PlayerIdText != null)
            {
                // Example: user id 57 gives "ID 57"; user id 0 with owner ID 3 gives "ID P3"; with
                // no owner the text is empty.
                int userId = TallaFen.TS.UI.InGameUI.GetUserIdFromPhotonPlayer(owner);
                PlayerIdText.text = userId > 0
                    ? string.Format("ID {0}", userId)
                    : owner != null ? string.Format("ID P{0}", owner.ID) : "";
            }
            SetColor(NameText, teamColor);
            SetColor(HP_Text, teamColor);
            SetColor(Armor_Text, teamColor);

            // HP is clamped to 0..100, so the fill stays within 0..1: health 130 shows "100" and a
            // full border, and -5 shows "0". Armor is only floored at 0.
            int hp = Mathf.Clamp(target.PlayerHealth, 0, 100);
            int armor = Mathf.Max(0, target.PlayerArmor);

            if (HP_Text != null) HP_Text.text = hp.ToString();
            if (Armor_Text != null) Armor_Text.text = armor.ToString();
            if (Border_Hp != null) Border_Hp.fillAmount = hp / 100f;

            // Searches the player object first, then any child, inactive ones included.
            PlayerWeaponManager manager = target.GetComponent<PlayerWeaponManager>() ?? target.GetComponentInChildren<PlayerWeaponManager>(true);
            PlayerWeapon primary = FindWeapon(manager, IsPrimaryWeapon);
            PlayerWeapon secondary = FindWeapon(manager, IsSecondaryWeapon);
            PlayerWeapon knife = FindWeapon(manager, IsKnifeWeapon);
            PlayerThirdPersonController thirdPerson = target.PlayerThirdPersonController;
            // Each synced id is the first synced inventory id that fits the slot, or -1. It is
            // used only when the local inventory has no weapon for that slot.
            int syncedPrimaryId = FindSyncedWeaponId(thirdPerson, IsPrimaryWeaponId);
            int syncedSecondaryId = FindSyncedWeaponId(thirdPerson, IsSecondaryWeaponId);
            int syncedKnifeId = FindSyncedWeaponId(thirdPerson, IsKnifeWeaponId);
            // -1 when there is no third-person controller; GetWeaponData rejects negative ids, so
            // -1 fails every slot test.
            int equippedWeaponId = thirdPerson != null ? thirdPerson.EquippedThirdPersonWeaponId : -1;
            // The equipped id overrides the first inventory match for its slot, so with two
            // primaries in the inventory the one being held is shown.
            if (IsPrimaryWeaponId(equippedWeaponId))
            {
                primary = FindOrUseEquipped(primary, equippedWeaponId, manager);
            }

            if (IsSecondaryWeaponId(equippedWeaponId))
            {
                secondary = FindOrUseEquipped(secondary, equippedWeaponId, manager);
            }

            if (IsKnifeWeaponId(equippedWeaponId))
            {
                knife = FindOrUseEquipped(knife, equippedWeaponId, manager);
            }

            // The fallback id is the equipped id if it is a primary, otherwise the first synced
            // primary.
            RefreshWeapon(
                PrimaryWeapon,
                PrimaryWeapon_icon,
                PrimaryWeapon_MagazineAmmo,
                PrimaryWeapon_RestAmmo,
                primary,
                target,
                thirdPerson,
                teamColor,
                IsPrimaryWeaponId(equippedWeaponId) ? equippedWeaponId : syncedPrimaryId);
            RefreshWeapon(
                SecondaryWeapon,
                SecondaryWeapon_icon,
                SecondaryWeapon_MagazineAmmo,
                SecondaryWeapon_RestAmmo,
                secondary,
                target,
                thirdPerson,
                teamColor,
                IsSecondaryWeaponId(equippedWeaponId) ? equippedWeaponId : syncedSecondaryId);
            RefreshKnife(
                knife,
                target,
                IsKnifeWeaponId(equippedWeaponId) ? equippedWeaponId : syncedKnifeId);
            RefreshGrenade(HE, manager, thirdPerson, GrenadeKind.HE);
            RefreshGrenade(Flash, manager, thirdPerson, GrenadeKind.Flash);
            RefreshGrenade(Smoke, manager, thirdPerson, GrenadeKind.Smoke);
            // The bomb root appears only when a weapon manager exists and reports a bomb.
            SetRootActive(Bomb, manager != null && manager.HasBomb());
        }

        /// <summary>
        /// Returns the first inventory entry whose PlayerWeapon passes the predicate. Null entries
        /// and entries without a PlayerWeapon are skipped, and a null manager or inventory gives
        /// null.
        /// </summary>
        private static PlayerWeapon FindWeapon(PlayerWeaponManager manager, Func<PlayerWeapon, bool> predicate)
        {
            if (manager == null || manager.PlayerInventory == null)
            {
                return null;
            }

            for (int i = 0; i < manager.PlayerInventory.Count; i++)
            {
                GameObject item = manager.PlayerInventory[i];
                PlayerWeapon weapon = item != null ? item.GetComponent<PlayerWeapon>() : null;
                if (weapon != null && predicate(weapon))
                {
                    return weapon;
                }
            }

            return null;
        }

        private static bool IsPrimaryWeapon(PlayerWeapon weapon)
        {
            return weapon != null && IsPrimaryWeaponId(weapon.WeaponID);
        }

        private static bool IsSecondaryWeapon(PlayerWeapon weapon)
        {
            return weapon != null && IsSecondaryWeaponId(weapon.WeaponID);
        }

        private static bool IsKnifeWeapon(PlayerWeapon weapon)
        {
            return weapon != null && IsKnifeWeaponId(weapon.WeaponID);
        }

        /// <summary>
        /// Scans only the first SyncedInventoryCount ids and returns the first one the predicate
        /// accepts, or -1 if there is none or nothing has been synced.
        /// </summary>
        private static int FindSyncedWeaponId(PlayerThirdPersonController thirdPerson, Func<int, bool> predicate)
        {
            if (thirdPerson == null || !thirdPerson.HasSyncedInventory)
            {
                return -1;
            }

            for (int i = 0; i < thirdPerson.SyncedInventoryCount; i++)
            {
                int weaponId = thirdPerson.SyncedInventoryWeaponIds[i];
                if (predicate(weaponId))
                {
                    return weaponId;
                }
            }

            return -1;
        }

        /// <summary>
        /// True if any synced inventory id maps to weapon data of the requested grenade kind.
        /// </summary>
        private static bool HasSyncedGrenade(PlayerThirdPersonController thirdPerson, GrenadeKind kind)
        {
            if (thirdPerson == null || !thirdPerson.HasSyncedInventory)
            {
                return false;
            }

            for (int i = 0; i < thirdPerson.SyncedInventoryCount; i++)
            {
                Weapon data = GetWeaponData(thirdPerson.SyncedInventoryWeaponIds[i]);
                if (data != null && GrenadeUtil.GetKind(data) == kind)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The weapon id is an index into AllGameWeapons. A missing GameManager or table, or an id
        /// that is negative or past the end, gives null; the entry itself may also be null.
        /// </summary>
        private static Weapon GetWeaponData(int weaponId)
        {
            if (GameManager.instance?.AllGameWeapons == null || weaponId < 0 || weaponId >= GameManager.instance.AllGameWeapons.Length)
            {
                return null;
            }

            return GameManager.instance.AllGameWeapons[weaponId];
        }

        /// <summary>
        /// Any known weapon that is not a grenade, pistol, knife or bomb counts as primary.
        /// </summary>
        private static bool IsPrimaryWeaponId(int weaponId)
        {
            Weapon data = GetWeaponData(weaponId);
            return data != null
                && !GrenadeUtil.IsGrenadeWeapon(data)
                && data.WeaponType != WeaponClass.Pistol
                && data.WeaponType != WeaponClass.Knife
                && data.WeaponType != WeaponClass.Bomb;
        }

        private static bool IsSecondaryWeaponId(int weaponId)
        {
            Weapon data = GetWeaponData(weaponId);
            return data != null && data.WeaponType == WeaponClass.Pistol;
        }

        private static bool IsKnifeWeaponId(int weaponId)
        {
            Weapon data = GetWeaponData(weaponId);
            return data != null && data.WeaponType == WeaponClass.Knife;
        }

        /// <summary>
        /// Keeps the fallback if it already matches the equipped id, or else searches the inventory
        /// for that exact id. If nothing matches, the fallback is kept, so the slot still shows a
        /// local weapon.
        /// </summary>
        private static PlayerWeapon FindOrUseEquipped(PlayerWeapon fallback, int equippedId, PlayerWeaponManager manager)
        {
            if (fallback != null && fallback.WeaponID == equippedId)
            {
                return fallback;
            }

            if (manager != null)
            {
                PlayerWeapon equipped = FindWeapon(manager, weapon => weapon.WeaponID == equippedId);
                if (equipped != null)
                {
                    return equipped;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Works like RefreshWeapon but has no ammo texts. The root is shown whenever a
        /// non-negative id was found, even when Knife_icon is missing.
        /// </summary>
        private void RefreshKnife(PlayerWeapon knife, PlayerStats stats, int fallbackWeaponId)
        {
            int weaponId = knife != null ? knife.WeaponID : fallbackWeaponId;
            SetRootActive(Knife, weaponId >= 0);
            if (weaponId < 0 || Knife_icon == null)
            {
                return;
            }

            Weapon data = GetWeaponData(weaponId);
            bool isEquipped = stats?.PlayerThirdPersonController != null
                && stats.PlayerThirdPersonController.EquippedThirdPersonWeaponId == weaponId;
            // Equipped weapons use the white icon and others the line icon; an id with no weapon
            // data clears the sprite.
            Knife_icon.sprite = data != null ? (isEquipped ? data.GetIconWhite() : data.GetIconLine()) : null;
            PlayerThirdPersonController thirdPerson = stats?.PlayerThirdPersonController;
            int skinId;
            // Skin priority: the synced inventory entry, then the local weapon through
            // ResolveSkinId, then the third-person equipped skin if the id is still negative. A
            // failed TryGetSyncedInventoryState leaves skinId at -1, which is what makes the last
            // check work.
            if (!TryGetSyncedInventoryState(thirdPerson, weaponId, out _, out _, out skinId) && knife != null)
            {
                skinId = ResolveSkinId(stats, knife);
            }
            if (skinId < 0 && thirdPerson != null && thirdPerson.EquippedThirdPersonWeaponId == weaponId)
            {
                skinId = thirdPerson.EquippedThirdPersonWeaponSkinId;
            }
            Knife_icon.color = ResolveWeaponColor(weaponId, skinId, stats);
        }

        /// <summary>
        /// Draws one gun slot: visibility, icon, tint, magazine count and reserve. The local
        /// weapon's id wins over fallbackWeaponId, and a negative result hides the root and stops.
        /// </summary>
        private static void RefreshWeapon(GameObject root, Image icon, Text magazine, Text reserve, PlayerWeapon weapon, PlayerStats stats, PlayerThirdPersonController thirdPerson, Color teamColor, int fallbackWeaponId)
        {
            int weaponId = weapon != null ? weapon.WeaponID : fallbackWeaponId;
            SetRootActive(root, weaponId >= 0);
            if (weaponId < 0)
            {
                return;
            }

            Weapon data = GetWeaponData(weaponId);
            int skinId;
            if (!TryGetSyncedInventoryState(thirdPerson, weaponId, out _, out _, out skinId) && weapon != null)
            {
                skinId = ResolveSkinId(stats, weapon);
            }
            if (skinId < 0 && thirdPerson != null && thirdPerson.EquippedThirdPersonWeaponId == weaponId)
            {
                skinId = thirdPerson.EquippedThirdPersonWeaponSkinId;
            }

            if (icon != null)
            {
                bool isEquipped = thirdPerson != null && thirdPerson.EquippedThirdPersonWeaponId == weaponId;
                icon.sprite = data != null ? (isEquipped ? data.GetIconWhite() : data.GetIconLine()) : null;
                icon.color = ResolveWeaponColor(weaponId, skinId, stats);
            }

            // Ammo priority: a synced inventory entry for this id, then the third-person synced
            // clip values if this weapon is equipped, then the local PlayerWeapon, then zero.
            int ammo = weapon != null ? Mathf.Max(0, weapon.Ammoleft) : 0;
            int clips = weapon != null ? Mathf.Max(0, weapon.Clips) : 0;
            // The clip size comes from the local weapon, else from the prefab in the weapon data,
            // else 1.
            int clipSize = weapon != null ? weapon.ClipSize : (data != null ? ResolveClipSize(data) : 1);
            if (TryGetSyncedInventoryState(thirdPerson, weaponId, out int syncedAmmo, out int syncedClips, out _))
            {
                ammo = syncedAmmo;
                clips = syncedClips;
                // On the synced path the clip size comes from the weapon data's prefab; without
                // data the earlier value is kept.
                clipSize = data != null ? ResolveClipSize(data) : clipSize;
            }
            else if (thirdPerson != null && thirdPerson.EquippedThirdPersonWeaponId == weaponId)
            {
                ammo = Mathf.Max(0, thirdPerson.SyncedAmmoInClip);
                clips = Mathf.Max(0, thirdPerson.SyncedClips);
            }

            if (magazine != null)
            {
                magazine.text = ammo.ToString();
                magazine.color = teamColor;
            }

            if (reserve != null)
            {
                bool hasInfiniteReserve = thirdPerson != null
                    && thirdPerson.SyncedInventoryReserveInfinite
                    && (IsPrimaryWeaponId(weaponId) || IsSecondaryWeaponId(weaponId));
                // Reserve is clips times clip size, with the clip size floored at 1: 3 clips of 30
                // show "90". The synced infinite flag shows "∞" only for primary and secondary
                // weapons.
                reserve.text = hasInfiniteReserve ? "∞" : (clips * Mathf.Max(1, clipSize)).ToString();
            }
        }

        /// <summary>
        /// Reads the parallel synced arrays at the index of the first matching id. Ammo and clips
        /// are floored at 0, while the skin id is passed through unchanged. On a miss the outputs
        /// are 0, 0 and -1.
        /// </summary>
        private static bool TryGetSyncedInventoryState(PlayerThirdPersonController thirdPerson, int weaponId, out int ammo, out int clips, out int skinId)
        {
            ammo = 0;
            clips = 0;
            skinId = -1;
            if (thirdPerson == null || !thirdPerson.HasSyncedInventory || weaponId < 0)
            {
                return false;
            }

            for (int i = 0; i < thirdPerson.SyncedInventoryCount; i++)
            {
                if (thirdPerson.SyncedInventoryWeaponIds[i] == weaponId)
                {
                    ammo = Mathf.Max(0, thirdPerson.SyncedInventoryAmmo[i]);
                    clips = Mathf.Max(0, thirdPerson.SyncedInventoryClips[i]);
                    skinId = thirdPerson.SyncedInventorySkinIds[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the synced skin id for this weapon, or -1 when no synced entry matches.
        /// </summary>
        private static int ResolveSyncedSkinId(PlayerThirdPersonController thirdPerson, int weaponId)
        {
            return TryGetSyncedInventoryState(thirdPerson, weaponId, out _, out _, out int skinId) ? skinId : -1;
        }

        /// <summary>
        /// Uses the ClipSize of the PlayerWeapon on the first-person prefab when it is positive,
        /// and 1 in every other case.
        /// </summary>
        private static int ResolveClipSize(Weapon data)
        {
            if (data == null)
            {
                return 1;
            }

            if (data.FirstPersonPrefab != null)
            {
                PlayerWeapon prefabWeapon = data.FirstPersonPrefab.GetComponent<PlayerWeapon>();
                if (prefabWeapon != null && prefabWeapon.ClipSize > 0)
                {
                    return prefabWeapon.ClipSize;
                }
            }

            return 1;
        }

        /// <summary>
        /// Checks the local inventory first and consults the synced inventory only if no local
        /// grenade of this kind was found.
        /// </summary>
        private static void RefreshGrenade(GameObject root, PlayerWeaponManager manager, PlayerThirdPersonController thirdPerson, GrenadeKind kind)
        {
            bool has = false;
            if (manager != null && manager.PlayerInventory != null)
            {
                for (int i = 0; i < manager.PlayerInventory.Count; i++)
                {
                    PlayerWeapon weapon = manager.PlayerInventory[i] != null ? manager.PlayerInventory[i].GetComponent<PlayerWeapon>() : null;
                    if (weapon != null && GrenadeUtil.GetKind(weapon) == kind) { has = true; break; }
                }
            }

            if (!has)
            {
                has = HasSyncedGrenade(thirdPerson, kind);
            }

            SetRootActive(root, has);
        }

        /// <summary>
        /// Prefers the owner's team and falls back to the stats' PlayerTeam only when there is no
        /// owner. Refresh has already ruled out a null stats.
        /// </summary>
        private static Color ResolveTeamColor(PlayerStats stats, MultiplayerPlayer owner)
        {
            MultiplayerTeams.Team team = owner != null ? owner.GetTeam() : stats.PlayerTeam;
            if (team == MultiplayerTeams.Team.red) return RedTeamColor;
            if (team == MultiplayerTeams.Team.blue) return BlueTeamColor;
            return NeutralColor;
        }

        private static Color ResolveRarityColor(int skinId)
        {
            if (skinId < 0)
            {
                return Color.white;
            }

            WeaponSkinVisual.Resolved resolved = WeaponSkinVisual.Resolve(skinId);
            if (!resolved.found)
            {
                return Color.white;
            }

            return EndGameUiUtil.GetRarityColor(resolved.rarity);
        }

        /// <summary>
        /// An equipped weapon gets its rarity color, or white without a skin. An unequipped weapon
        /// gets grey 173, or for a skin a color 70% of the way to grey. Example: a rarity channel
        /// of 1.0 becomes 0.3 × 1.0 + 0.7 × 0.678 ≈ 0.775.
        /// </summary>
        private static Color ResolveWeaponColor(int weaponId, int skinId, PlayerStats stats)
        {
            int equippedId = stats?.PlayerThirdPersonController != null
                ? stats.PlayerThirdPersonController.EquippedThirdPersonWeaponId
                : -1;
            bool isEquipped = equippedId == weaponId;
            Color rarityColor = skinId >= 0 ? ResolveRarityColor(skinId) : Color.white;
            if (isEquipped)
            {
                return rarityColor;
            }

            Color muted = new Color32(173, 173, 173, 255);
            if (skinId < 0)
            {
                return muted;
            }

            return Color.Lerp(rarityColor, muted, 0.7f);
        }

        /// <summary>
        /// When the weapon is the one equipped in third person, the synced equipped skin is used;
        /// otherwise the weapon's own CurrentWeaponSkinID is.
        /// </summary>
        private static int ResolveSkinId(PlayerStats stats, PlayerWeapon weapon)
        {
            if (stats == null || weapon == null)
            {
                return -1;
            }

            PlayerThirdPersonController thirdPerson = stats.PlayerThirdPersonController;
            if (thirdPerson != null && thirdPerson.EquippedThirdPersonWeaponId == weapon.WeaponID)
            {
                return thirdPerson.EquippedThirdPersonWeaponSkinId;
            }

            return weapon.CurrentWeaponSkinID;
        }

        /// <summary>
        /// Ignores null roots and calls SetActive only when the state actually changes.
        /// </summary>
        private static void SetRootActive(GameObject root, bool active)
        {
            if (root != null && root.activeSelf != active)
            {
                root.SetActive(active);
            }
        }

        private static void SetColor(Text text, Color color)
        {
            if (text != null) text.color = color;
        }

        /// <summary>
        /// Exits at once if there is no Avatar image, player or InGameUI instance; otherwise it
        /// waits for InGameUI to load the player's avatar into the image.
        /// </summary>
        private IEnumerator LoadAvatar(MultiplayerPlayer player, int token)
        {
            if (Avatar == null || player == null || InGameUI.instance == null)
            {
                yield break;
            }

            yield return InGameUI.instance.LoadAvatarToUIImage(Avatar, player, null, 0, -1);
        }
    }
}

/*
 * Handles the local player's weapon loadout in the bomb game types and applies bomb events that
 * arrive from the server. GrantSpawnLoadout chooses one of four paths on each spawn: minimal
 * round-start kit, death respawn, replay of the remembered loadout, or a fallback. The choice
 * rests on shared state: the flags _nextSpawnIsRoundStartMinimal, _nextSpawnIsDeathRespawn and
 * _roundEndLoadoutCaptured, and the _loadoutMemory list. SyncLoadoutMemoryFromInventoryCore fills
 * that list from the inventory at round end or before destroy, and TryApplyLoadoutFromMemory
 * rebuilds the inventory from it. Update and LateUpdate run per-frame timer, beep, plant and
 * defuse work only in the three bomb modes. Server bomb events can be buffered and replayed by
 * FlushPendingBombServerEvents, and ApplyServerBombSnapshot turns room JSON into the same planted
 * and tick calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TallaFen.TS.Gameplay {
    public partial class BombManager : MonoBehaviour {
        /// <summary>
        /// Returns early without touching the inventory when the mode is not a bomb game, there is
        /// no network player, the MVP block is on, the phase is round_end, or the player object or
        /// weapon manager is missing. Each applied branch ends by refilling, publishing and setting
        /// _roundEndLoadoutCaptured to false, so the next round end can take a fresh snapshot.
        /// </summary>
        private void GrantSpawnLoadout() {
            if (!IsActiveBombGameType()) return;

            if (MultiplayerNetwork.player == null) return;
            // The phase test ignores case, so "ROUND_END" also blocks. The pending flags are left
            // as they are, so the next grant after the round end still sees them.
            if (_mvpBlockingRespawn || string.Equals(ServerPhase, "round_end", StringComparison.OrdinalIgnoreCase)) return;

            // TagObject is cast with "as", so a tag that is not a GameObject gives null and the
            // method stops here.
            GameObject localPlayer = MultiplayerNetwork.player.TagObject as GameObject;
            if (localPlayer == null) return;
            if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null) return;

            PlayerWeaponManager weaponManager = localPlayer.GetComponent<PlayerWeaponManager>();
            if (weaponManager == null) return;

            Debug.Log($"[BM][loadout] grant begin phase={ServerPhase} round={ServerRound} captured={_roundEndLoadoutCaptured} death={_nextSpawnIsDeathRespawn} minimal={_nextSpawnIsRoundStartMinimal} memory=[{DescribeLoadoutMemory()}] inventory=[{DescribeWeaponInventory(weaponManager)}]");

            // The round-start flag is checked before the death flag and wins over it. Both are
            // cleared, and so is the memory, so a later spawn in the same round does not repeat
            // the minimal kit or carry old weapons.
            if (_nextSpawnIsRoundStartMinimal) {
                _nextSpawnIsRoundStartMinimal = false;
                _nextSpawnIsDeathRespawn = false;
                _loadoutMemory.Clear();
                ApplyMinimalBmLoadout(weaponManager);
                weaponManager.RefillFirearmsToDefaultAmmo();
                weaponManager.PublishServerAuthoritativeLoadout();
                _roundEndLoadoutCaptured = false;
                Debug.Log($"[BM][loadout] grant applied=round_start_minimal inventory=[{DescribeWeaponInventory(weaponManager)}]");
                return;
            }

            // A death respawn throws the memory away, so weapons held before dying are not rebuilt
            // from it. The player keeps whatever primary the inventory still has, else a pistol,
            // else the minimal kit.
            if (_nextSpawnIsDeathRespawn) {
                _nextSpawnIsDeathRespawn = false;
                _loadoutMemory.Clear();
                EquipAvailableBmWeaponOrMinimal(weaponManager);
                weaponManager.RefillFirearmsToDefaultAmmo();
                weaponManager.PublishServerAuthoritativeLoadout();
                _roundEndLoadoutCaptured = false;
                Debug.Log($"[BM][loadout] grant applied=death_respawn inventory=[{DescribeWeaponInventory(weaponManager)}]");
                return;
            }

            // Because weaponManager is non-null here, this fails only when _loadoutMemory is
            // empty, and control then falls through to the fallback.
            if (TryApplyLoadoutFromMemory(weaponManager)) {
                weaponManager.RefillFirearmsToDefaultAmmo();
                weaponManager.PublishServerAuthoritativeLoadout();
                _roundEndLoadoutCaptured = false;
                Debug.Log($"[BM][loadout] grant applied=memory inventory=[{DescribeWeaponInventory(weaponManager)}]");
                return;
            }

            // Reached only with empty memory. It matches the death branch except that it clears no
            // flag and no memory, since the memory is already empty.
            EquipAvailableBmWeaponOrMinimal(weaponManager);
            weaponManager.RefillFirearmsToDefaultAmmo();
            weaponManager.PublishServerAuthoritativeLoadout();
            _roundEndLoadoutCaptured = false;
            Debug.Log($"[BM][loadout] grant applied=fallback inventory=[{DescribeWeaponInventory(weaponManager)}]");
        }

        /// <summary>
        /// Adds the default pistol first, so the pistol branch usually succeeds when no primary can
        /// be equipped. The minimal kit, which strips the inventory, is reached only when no pistol
        /// is held even after that step, for example when ResolveDefaultPistolWeaponId returns -1.
        /// </summary>
        private void EquipAvailableBmWeaponOrMinimal(PlayerWeaponManager weaponManager) {
            EnsureDefaultPistolIfMissing(weaponManager);
            if (weaponManager.EquipPrimaryWeapon()) {
                return;
            }

            if (weaponManager.HasWeapon(WeaponClass.Pistol)) {
                weaponManager.EquipWeaponByType(WeaponClass.Pistol);
                return;
            }

            ApplyMinimalBmLoadout(weaponManager);
        }

        /// <summary>
        /// Sets up the next GrantSpawnLoadout to take the death branch. It clears the round-start
        /// flag so that branch cannot win instead. Outside bomb game types it does nothing.
        /// </summary>
        public void MarkNextSpawnAsDeathRespawn() {
            if (!IsActiveBombGameType()) return;
            _loadoutMemory.Clear();
            _roundEndLoadoutCaptured = false;
            _nextSpawnIsDeathRespawn = true;
            _nextSpawnIsRoundStartMinimal = false;
        }

        /// <summary>
        /// Without server confirmation, the memory is left alone once a round-end snapshot exists
        /// or while the phase is round_end, so the carry into the next round is not overwritten.
        /// With confirmation the core always runs, though it can still decline, and its result is
        /// dropped here.
        /// </summary>
        public void SyncLoadoutMemoryFromInventory(bool serverConfirmedInventoryChange = false) {
            if (!serverConfirmedInventoryChange) {
                if (_roundEndLoadoutCaptured || string.Equals(ServerPhase, "round_end", StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
            }

            SyncLoadoutMemoryFromInventoryCore();
        }

        /// <summary>
        /// Runs at most once per round through _roundEndLoadoutCaptured, and only while the local
        /// player counts as alive. When the player is dead it logs details and leaves the memory as
        /// it was.
        /// </summary>
        private void CaptureLoadoutMemoryAtRoundEnd() {
            if (_roundEndLoadoutCaptured) {
                Debug.Log($"[BM][loadout] round_end capture skipped=already_captured round={ServerRound} memory=[{DescribeLoadoutMemory()}]");
                return;
            }

            if (!IsLocalPlayerAliveForLoadout()) {
                GameObject localPlayer = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
                PlayerStats lps = localPlayer != null ? localPlayer.GetComponent<PlayerStats>() : null;
                Debug.LogWarning($"[BM][loadout] round_end capture skipped=not_alive round={ServerRound} playerExists={localPlayer != null} health={(lps != null ? lps.PlayerHealth : -1)} isAlive={(lps != null && lps.isAlive)} gameManagerAlive={(GameManager.instance != null && GameManager.instance.IsAlive)}");
                return;
            }

            // A new round-end supersedes any stale "true death" marker from the previous round.
            // Without this, a player who died mid-MVP could later respawn next round using
            // minimal/no loadout and corrupt the intended round-transition carry.
            _nextSpawnIsDeathRespawn = false;
            _nextSpawnIsRoundStartMinimal = false;
            // The flags must be cleared before this call, because the core returns false at once
            // while _nextSpawnIsDeathRespawn is set. If the core fails, for example with no weapon
            // manager, the captured flag stays false and a later call may try again.
            _roundEndLoadoutCaptured = SyncLoadoutMemoryFromInventoryCore();
            var capturedWm = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
            Debug.Log($"[BM][loadout] round_end capture result={_roundEndLoadoutCaptured} round={ServerRound} memory=[{DescribeLoadoutMemory()}] inventory=[{DescribeWeaponInventory(capturedWm)}]");
        }

        /// <summary>
        /// Builds a log string of entries such as "12:Rifle(skin=3,ammo=30,clips=2)", or
        /// "&lt;empty&gt;".
        /// </summary>
        private string DescribeLoadoutMemory() {
            if (_loadoutMemory.Count == 0) {
                return "<empty>";
            }

            return string.Join(", ", _loadoutMemory.Select(item => $"{item.weaponId}:{item.weaponClass}(skin={item.skinId},ammo={item.ammoLeft},clips={item.clips})"));
        }

        /// <summary>
        /// Null-safe log helper. Entries without a PlayerWeapon are left out, and "&lt;empty&gt;"
        /// covers an inventory with no weapons.
        /// </summary>
        private static string DescribeWeaponInventory(PlayerWeaponManager weaponManager) {
            if (weaponManager == null || weaponManager.PlayerInventory == null) {
                return "<no-manager>";
            }

            var entries = new List<string>();
            foreach (GameObject entry in weaponManager.PlayerInventory) {
                PlayerWeapon weapon = entry != null ? entry.GetComponent<PlayerWeapon>() : null;
                if (weapon == null) {
                    continue;
                }

                entries.Add($"{weapon.WeaponID}:{weapon.WeaponType1}(skin={weapon.CurrentWeaponSkinID},ammo={weapon.Ammoleft},clips={weapon.Clips})");
            }

            return entries.Count > 0 ? string.Join(", ", entries) : "<empty>";
        }

        /// <summary>
        /// Returns false and leaves the memory untouched during a pending death respawn, when the
        /// player is not alive, when no manager is found, or when the manager is bot-owned.
        /// Otherwise it snapshots every non-bomb weapon with its skin and ammo, swaps the snapshot
        /// into _loadoutMemory, adds a pistol if needed, and returns true.
        /// </summary>
        private bool SyncLoadoutMemoryFromInventoryCore() {
            if (_nextSpawnIsDeathRespawn) {
                return false;
            }

            if (!IsLocalPlayerAliveForLoadout()) {
                return false;
            }

            // Prefers the resolved local human manager and falls back to the component on the
            // network player's object. The bot check below applies to either result.
            PlayerWeaponManager weaponManager = PlayerWeaponManager.ResolveLocalHumanWeaponManager();
            if (weaponManager == null) {
                GameObject localPlayer = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
                weaponManager = localPlayer != null ? localPlayer.GetComponent<PlayerWeaponManager>() : null;
            }
            if (weaponManager == null) {
                return false;
            }
            if (PlayerWeaponManager.IsBotOwnedManager(weaponManager)) {
                return false;
            }

            var snapshot = new List<BmWeaponMemory>();
            // The bomb is skipped by class and also by BombWeaponID. Without a GameManager, bombId
            // is -1 and only the class test filters it.
            int bombId = GameManager.instance != null ? GameManager.instance.BombWeaponID : -1;
            foreach (GameObject entry in weaponManager.PlayerInventory) {
                if (entry == null) continue;
                PlayerWeapon weapon = entry.GetComponent<PlayerWeapon>();
                if (weapon == null) continue;
                if (weapon.WeaponType1 == WeaponClass.Bomb) continue;
                if (bombId >= 0 && weapon.WeaponID == bombId) continue;

                snapshot.Add(new BmWeaponMemory {
                    weaponId = weapon.WeaponID,
                    skinId = weapon.CurrentWeaponSkinID,
                    ammoLeft = weapon.Ammoleft,
                    clips = weapon.Clips,
                    weaponClass = weapon.WeaponType1
                });
            }

            // The snapshot is built in a separate list, so the memory is replaced only after the
            // whole loop. An inventory holding only the bomb leaves the memory empty, which later
            // sends GrantSpawnLoadout to its fallback.
            _loadoutMemory.Clear();
            _loadoutMemory.AddRange(snapshot);
            EnsurePistolInLoadoutMemory(_loadoutMemory);
            return true;
        }

        /// <summary>
        /// BM rule: if the snapshot holds any weapon but no pistol, the default pistol is added.
        /// </summary>
        private static void EnsurePistolInLoadoutMemory(List<BmWeaponMemory> snapshot) {
            // An empty snapshot stays empty, so a player who carried nothing gets no pistol added
            // here. Any null or empty list returns at once.
            if (snapshot == null || snapshot.Count == 0) return;

            for (int i = 0; i < snapshot.Count; i++) {
                if (snapshot[i].weaponClass == WeaponClass.Pistol) {
                    return;
                }
            }

            // If no default pistol can be resolved, the snapshot is kept without one.
            int pistolId = ResolveDefaultPistolWeaponId();
            if (pistolId < 0) return;
            GetDefaultAmmoState(pistolId, out int ammoLeft, out int clips);
            // The added pistol gets full default ammo from the prefab and the skin found in
            // allowedSkins, or -1.
            snapshot.Add(new BmWeaponMemory {
                weaponId = pistolId,
                skinId = ResolveEquippedSkinId(pistolId),
                ammoLeft = ammoLeft,
                clips = clips,
                weaponClass = WeaponClass.Pistol
            });
        }

        /// <summary>
        /// Looks for the pistol in this order: GameManager.PlayerSecondaryWeapon if it passes
        /// IsValidSidearmWeaponId, then the Pistol entry in ShopMenu.SavedLoadout if valid, then
        /// the first Pistol-class weapon in AllGameWeapons that the shop allows, then the market id
        /// as a last resort.
        /// </summary>
        private static int ResolveDefaultPistolWeaponId() {
            if (GameManager.instance == null) return -1;
            int marketPistolId = GameManager.instance.PlayerSecondaryWeapon;
            if (IsValidSidearmWeaponId(marketPistolId)) {
                return marketPistolId;
            }

            if (ShopMenu.SavedLoadout != null && ShopMenu.SavedLoadout.TryGetValue(WeaponClass.Pistol, out int savedPistolId)
                && IsValidSidearmWeaponId(savedPistolId)) {
                return savedPistolId;
            }

            if (GameManager.instance.AllGameWeapons == null) return -1;
            // A weapon id is its index in AllGameWeapons, so the loop index is returned as the id.
            for (int i = 0; i < GameManager.instance.AllGameWeapons.Length; i++) {
                Weapon weapon = GameManager.instance.AllGameWeapons[i];
                if (weapon == null || weapon.WeaponType != WeaponClass.Pistol) continue;
                if (!GameManager.instance.IsWeaponAllowedInShop(i)) continue;
                return i;
            }

            // The market id is returned here without the sidearm checks whenever it is
            // non-negative; a negative value gives -1.
            return marketPistolId >= 0 ? marketPistolId : -1;
        }

        /// <summary>
        /// Accepts only an in-range, non-null, Pistol-class entry that is not listed in
        /// NotAllowedWeapons.
        /// </summary>
        private static bool IsValidSidearmWeaponId(int weaponId) {
            if (weaponId < 0 || GameManager.instance == null || GameManager.instance.AllGameWeapons == null) return false;
            if (weaponId >= GameManager.instance.AllGameWeapons.Length) return false;
            Weapon weapon = GameManager.instance.AllGameWeapons[weaponId];
            if (weapon == null || weapon.WeaponType != WeaponClass.Pistol) return false;
            if (GameManager.instance.NotAllowedWeapons != null && GameManager.instance.NotAllowedWeapons.Contains(weaponId)) return false;
            // Pistol remains the mandatory sidearm in BM. If the local server rule says the
            // default pistol is unavailable, loadout must follow that rule instead of falsely
            // keeping a pistol after death/respawn.
            return true;
        }

        /// <summary>
        /// Counts any Pistol-class entry, or any entry whose id equals the default pistol id, as a
        /// sidearm. The default id is resolved once, before the loop.
        /// </summary>
        private static bool HasSidearmWeapon(PlayerWeaponManager weaponManager) {
            if (weaponManager == null || weaponManager.PlayerInventory == null) return false;
            int defaultPistolId = ResolveDefaultPistolWeaponId();
            foreach (GameObject entry in weaponManager.PlayerInventory) {
                if (entry == null) continue;
                PlayerWeapon weapon = entry.GetComponent<PlayerWeapon>();
                if (weapon == null) continue;
                if (weapon.WeaponType1 == WeaponClass.Pistol) return true;
                if (defaultPistolId >= 0 && weapon.WeaponID == defaultPistolId) return true;
            }
            return false;
        }

        /// <summary>
        /// Passes false, so the round-end guard in SyncLoadoutMemoryFromInventory still protects a
        /// captured snapshot.
        /// </summary>
        private void CaptureLoadoutMemoryBeforeDestroy() {
            SyncLoadoutMemoryFromInventory(false);
        }

        /// <summary>
        /// Sets up the next GrantSpawnLoadout to take the minimal branch and drops any carried
        /// memory and any pending death respawn.
        /// </summary>
        private void ClearRoundStartLoadoutMemory() {
            _loadoutMemory.Clear();
            _roundEndLoadoutCaptured = false;
            _nextSpawnIsRoundStartMinimal = true;
            _nextSpawnIsDeathRespawn = false;
        }

        /// <summary>
        /// When the memory holds no primary, the first primary still in the inventory is appended
        /// to _loadoutMemory itself before stripping, so it survives the rebuild and stays in
        /// memory. After that the inventory is fully stripped, refilled from memory, the bomb is
        /// handled by phase, a pistol is ensured and a weapon is equipped.
        /// </summary>
        private bool TryApplyLoadoutFromMemory(PlayerWeaponManager weaponManager) {
            if (weaponManager == null || _loadoutMemory.Count == 0) {
                return false;
            }

            bool hasPrimaryInMemory = _loadoutMemory.Any(item => IsPrimaryBmWeaponClass(item.weaponClass));
            if (!hasPrimaryInMemory && weaponManager.PlayerInventory != null) {
                foreach (GameObject entry in weaponManager.PlayerInventory) {
                    PlayerWeapon weapon = entry != null ? entry.GetComponent<PlayerWeapon>() : null;
                    if (weapon == null || !IsPrimaryBmWeaponClass(weapon.WeaponType1)) continue;
                    _loadoutMemory.Add(new BmWeaponMemory {
                        weaponId = weapon.WeaponID,
                        skinId = weapon.CurrentWeaponSkinID,
                        ammoLeft = weapon.Ammoleft,
                        clips = weapon.Clips,
                        weaponClass = weapon.WeaponType1
                    });
                    // Only the first primary found is taken.
                    break;
                }
            }

            // GameManager.instance is used without a null check; GrantSpawnLoadout has already
            // confirmed it before calling.
            int bombId = GameManager.instance.BombWeaponID;
            // With stripBombToo true, bombId does not matter and the bomb is removed too. It comes
            // back only through EnsureLocalBombInInventoryIfCarrier in the active phase.
            StripInventoryExceptBomb(weaponManager, bombId, stripBombToo: true);

            for (int i = 0; i < _loadoutMemory.Count; i++) {
                BmWeaponMemory item = _loadoutMemory[i];
                // Entries with a negative id are skipped.
                if (item.weaponId < 0) continue;
                int ammoLeft = item.ammoLeft;
                int clips = item.clips;

                // In the freeze phase, saved ammo is replaced by full defaults. For example, a
                // remembered rifle with ammo 4 and clips 0 gets the prefab ClipSize and Clips. In
                // every other phase the saved counts are restored.
                if (string.Equals(ServerPhase, "freeze", StringComparison.OrdinalIgnoreCase)) {
                    GetDefaultAmmoState(item.weaponId, out ammoLeft, out clips);
                }
                weaponManager.GiveWeaponWithState(item.weaponId, ammoLeft, clips, item.skinId, false, null);
            }

            // Only the active phase may give the bomb back to a carrier; in any other phase every
            // bomb carrier is cleared.
            if (string.Equals(ServerPhase, "active", StringComparison.OrdinalIgnoreCase)) {
                EnsureLocalBombInInventoryIfCarrier();
            } else {
                ClearAllBombCarriers();
            }

            EnsureDefaultPistolIfMissing(weaponManager);
            EquipPreferredBmWeapon(weaponManager);
            return true;
        }

        /// <summary>
        /// Six classes count as primary. Pistol, Knife, Bomb and any other class do not.
        /// </summary>
        private static bool IsPrimaryBmWeaponClass(WeaponClass weaponClass) {
            switch (weaponClass) {
                case WeaponClass.Rifle:
                case WeaponClass.Sniper:
                case WeaponClass.SubMachine:
                case WeaponClass.Shotgun:
                case WeaponClass.LightMachine:
                case WeaponClass.Launcher:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gives the default pistol only when the inventory has no sidearm and a pistol id can be
        /// resolved.
        /// </summary>
        private static void EnsureDefaultPistolIfMissing(PlayerWeaponManager weaponManager) {
            if (weaponManager == null || GameManager.instance == null) return;
            if (HasSidearmWeapon(weaponManager)) return;

            int pistolId = ResolveDefaultPistolWeaponId();
            if (pistolId >= 0) {
                weaponManager.GiveWeapon(pistolId, false);
            }
        }

        /// <summary>
        /// Starts from the class default knife. Inventory.activeKnifeID replaces it only when
        /// greater than 0, so an active id of 0 never replaces it.
        /// </summary>
        private static int ResolvePlayerKnifeWeaponId() {
            if (GameManager.instance == null) return -1;

            int knifeId = GameManager.instance.GetWeaponIDByClass(WeaponClass.Knife);
            if (Inventory.instance != null && Inventory.instance.activeKnifeID > 0) {
                knifeId = Inventory.instance.activeKnifeID;
            }

            return knifeId;
        }

        /// <summary>
        /// Checks allowedSkins first, then the equipped skin from GetSkin. It returns -1 for a
        /// negative id, a missing Inventory, or when neither lookup yields a skin.
        /// </summary>
        private static int ResolveKnifeSkinId(int knifeWeaponId) {
            if (knifeWeaponId < 0 || Inventory.instance == null) return -1;

            if (Inventory.instance.allowedSkins.TryGetValue(knifeWeaponId, out Skin allowedSkin) && allowedSkin != null) {
                return allowedSkin.id;
            }

            Skin equippedSkin = Inventory.instance.GetSkin(knifeWeaponId, out bool hasEquippedSkin);
            return hasEquippedSkin && equippedSkin != null ? equippedSkin.id : -1;
        }

        /// <summary>
        /// Looks only in allowedSkins and returns -1 when the id, Inventory, dictionary or entry is
        /// missing.
        /// </summary>
        private static int ResolveEquippedSkinId(int weaponId) {
            if (weaponId < 0 || Inventory.instance == null || Inventory.instance.allowedSkins == null) return -1;
            if (!Inventory.instance.allowedSkins.TryGetValue(weaponId, out Skin equippedSkin) || equippedSkin == null) return -1;
            return equippedSkin.id;
        }

        /// <summary>
        /// Removes every weapon including the bomb, clears bomb carriers, gives the pistol and then
        /// the knife, and equips. GameManager.instance must be non-null.
        /// </summary>
        private void ApplyMinimalBmLoadout(PlayerWeaponManager weaponManager) {
            // Round start / fresh join: default pistol + knife only, no primary weapon.
            int bombId = GameManager.instance.BombWeaponID;
            StripInventoryExceptBomb(weaponManager, bombId, stripBombToo: true);
            ClearAllBombCarriers();

            int pistolId = ResolveDefaultPistolWeaponId();
            if (pistolId >= 0) {
                weaponManager.GiveWeapon(pistolId, false);
            }

            int knifeId = ResolvePlayerKnifeWeaponId();
            int skinId = ResolveKnifeSkinId(knifeId);
            if (knifeId >= 0) {
                // The knife is given with ammo 1 and clips 1, plus the resolved skin, which may be
                // -1.
                weaponManager.GiveWeaponWithState(knifeId, 1, 1, skinId, true, false);
            }

            EquipPreferredBmWeapon(weaponManager);
        }

        /// <summary>
        /// Resets every non-knife entry, bomb included, to its prefab defaults and then re-equips.
        /// A null PlayerInventory is not checked here.
        /// </summary>
        public static void RefillAmmoOnInventory(PlayerWeaponManager weaponManager) {
            if (weaponManager == null) return;
            foreach (GameObject entry in weaponManager.PlayerInventory) {
                if (entry == null) continue;
                PlayerWeapon weapon = entry.GetComponent<PlayerWeapon>();
                if (weapon == null || weapon.WeaponType1 == WeaponClass.Knife) continue;
                GetDefaultAmmoState(weapon.WeaponID, out int ammoLeft, out int clips);
                weapon.Ammoleft = ammoLeft;
                weapon.Clips = clips;
            }
            EquipPreferredBmWeapon(weaponManager);
        }

        /// <summary>
        /// Falls back to 30 ammo and 2 clips when the weapon, its first-person prefab or the
        /// prefab's PlayerWeapon cannot be found. Otherwise a prefab with ClipSize 12 and Clips 3
        /// gives ammoLeft 12 and clips 3.
        /// </summary>
        private static void GetDefaultAmmoState(int weaponId, out int ammoLeft, out int clips) {
            ammoLeft = 30;
            clips = 2;
            if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null) return;
            if (weaponId < 0 || weaponId >= GameManager.instance.AllGameWeapons.Length) return;
            Weapon weapon = GameManager.instance.AllGameWeapons[weaponId];
            if (weapon == null || weapon.FirstPersonPrefab == null) return;
            PlayerWeapon playerWeapon = weapon.FirstPersonPrefab.GetComponent<PlayerWeapon>();
            if (playerWeapon == null) return;
            ammoLeft = playerWeapon.ClipSize;
            clips = playerWeapon.Clips;
        }

        /// <summary>
        /// Walks from the end, which keeps the loop correct if RemoveWeapon takes entries out of
        /// PlayerInventory. Null entries and entries without a PlayerWeapon are skipped, not
        /// removed. With stripBombToo false and bombId at least 0, the bomb is kept.
        /// </summary>
        private static void StripInventoryExceptBomb(PlayerWeaponManager weaponManager, int bombId, bool stripBombToo) {
            for (int i = weaponManager.PlayerInventory.Count - 1; i >= 0; i--) {
                GameObject entry = weaponManager.PlayerInventory[i];
                if (entry == null) continue;
                PlayerWeapon weapon = entry.GetComponent<PlayerWeapon>();
                if (weapon == null) continue;
                if (!stripBombToo && bombId >= 0 && weapon.WeaponID == bombId) continue;
                weaponManager.RemoveWeapon(weapon.WeaponID, false);
            }
        }

        /// <summary>
        /// Tries a primary first, then the first pistol, then the first knife, and equips nothing
        /// if none is found. EquipWeapon takes an inventory index. bestPistol can also hold the
        /// knife's index.
        /// </summary>
        private static void EquipPreferredBmWeapon(PlayerWeaponManager weaponManager) {
            if (weaponManager.EquipPrimaryWeapon()) {
                return;
            }

            int bestPistol = -1;
            for (int i = 0; i < weaponManager.PlayerInventory.Count; i++) {
                PlayerWeapon weapon = weaponManager.PlayerInventory[i]?.GetComponent<PlayerWeapon>();
                if (weapon != null && weapon.WeaponType1 == WeaponClass.Pistol) {
                    bestPistol = i;
                    break;
                }
            }

            if (bestPistol < 0) {
                for (int i = 0; i < weaponManager.PlayerInventory.Count; i++) {
                    PlayerWeapon weapon = weaponManager.PlayerInventory[i]?.GetComponent<PlayerWeapon>();
                    if (weapon != null && weapon.WeaponType1 == WeaponClass.Knife) {
                        bestPistol = i;
                        break;
                    }
                }
            }

            if (bestPistol >= 0) {
                weaponManager.EquipWeapon(bestPistol);
            }
        }

        /// <summary>
        /// Mode names are matched exactly, with case. Timer sync uses unscaled time, so it keeps
        /// running when timeScale is 0. Beeps and the movement lock run every frame.
        /// </summary>
        protected virtual void Update() {
            if (GameManager.instance == null || GameManager.instance.CurrentGameType == null) return;
            string mode = GameManager.instance.CurrentGameType.GameTypeLoadName;
            if (mode != "BM" && mode != "BMNO" && mode != "BombMode") return;

            // Limits timer sync to once per 0.12 s. For example, a sync at 10.00 is followed by
            // skipped frames at 10.05 and 10.11 and the next sync at 10.13.
            if (Time.unscaledTime - _syncTimersAt >= 0.12f) {
                _syncTimersAt = Time.unscaledTime;
                SyncInterpolatedTimersToGameManager();
            }

            UpdatePlantedBombBeeps();
            EnforceBombPhaseMovementLock();
        }

        /// <summary>
        /// Runs after Update, so the plant and defuse hold states are updated once the per-frame
        /// bomb logic has run.
        /// </summary>
        private void LateUpdate() {
            if (GameManager.instance == null || GameManager.instance.CurrentGameType == null) return;
            string mode = GameManager.instance.CurrentGameType.GameTypeLoadName;
            if (mode != "BM" && mode != "BMNO" && mode != "BombMode") return;
            UpdatePlantHold();
            UpdateDefuseHold();
            // Re-enforce here only when WE are the one holding plant/defuse — keeps remote avatars
            // who are planting/defusing from being zeroed by our own flags.
            if (_wasHoldingPlant || IsDefuseLock) EnforceBombPhaseMovementLock();
        }

        private static void BombPlantLog(string msg) {
        }

        /// <summary>Same input as attack: mobile fire button or PC left mouse button.</summary>
        private static bool IsBombPlantAttackHeld(PlayerInputManager inputManager, bool mobile) {
            if (DevModMenu.IsMenuBlockingInput) {
                return false;
            }
            if (!UnityEngine.Application.isMobilePlatform && PlayerInputManager.PcMouseButton(0)) {
                return true;
            }
            if (mobile) {
                return inputManager != null
                    && inputManager.inputMobile != null
                    && inputManager.inputMobile.fire != null
                    && inputManager.inputMobile.fire.Pressed;
            }
            return PlayerInputManager.PcKeyHeld(KeyCode.Mouse0);
        }

        /// <summary>
        /// Server bomb events are buffered while the map loading screen is active.
        /// </summary>
        private bool ShouldDeferBombServerEvent() {
            return !_suppressBombDefer
                   && GameManager.instance != null
                   && GameManager.instance.IsMapLoadingScreenActive();
        }

        /// <summary>
        /// Nothing is pending when the planted flag is false and the tick holds its -1 sentinel.
        /// The planted event is replayed before the tick, so the remaining time lands on a bomb
        /// that is already placed.
        /// </summary>
        public void FlushPendingBombServerEvents() {
            if (!_pendingBombPlanted && _pendingBombTickMs < 0L) {
                return;
            }

            // Every deferral check made through ShouldDeferBombServerEvent answers false until the
            // flag is reset at the end, so the replayed events are not buffered a second time.
            _suppressBombDefer = true;
            if (_pendingBombPlanted) {
                Vector3 pos = _pendingPlantedPos;
                long explodeAt = _pendingExplodeAtMs;
                string planter = _pendingPlanterUserId;
                float sec = _pendingDetonationSec;
                float yaw = _pendingPlantYaw;
                // The buffered values are copied into locals and the flag is cleared before the
                // handler runs, so the slot is already free during the call.
                _pendingBombPlanted = false;
                OnServerBombPlanted(pos, explodeAt, planter, sec, yaw);
            }

            if (_pendingBombTickMs >= 0L) {
                long msLeft = _pendingBombTickMs;
                // The tick slot goes back to its -1 sentinel before the handler runs.
                _pendingBombTickMs = -1L;
                OnServerBombTick(msLeft);
            }

            _suppressBombDefer = false;
        }

        /// <summary>Applies a planted-bomb snapshot from room data.</summary>
        public void ApplyServerBombSnapshot(JObject src) {
            if (src == null) {
                return;
            }

            if (src["planted"] == null || !(bool)src["planted"]) {
                return;
            }

            Vector3 worldPos = ParseServerWorldPos(src["worldPos"]);
            long explodeAt = src["explodeAt"] != null ? (long)src["explodeAt"] : 0;
            float detonationSec = src["detonationSec"] != null ? (float)src["detonationSec"] : -1f;

            string plantedBy = null;
            if (src["plantedBy"] != null) {
                plantedBy = src["plantedBy"].ToString();
            } else if (src["by"] != null) {
                plantedBy = src["by"].ToString();
            } else if (src["planterUserId"] != null) {
                plantedBy = src["planterUserId"].ToString();
            }

            float plantYaw = src["plantYaw"] != null ? (float)src["plantYaw"] : 0f;
            OnServerBombPlanted(worldPos, explodeAt, plantedBy, detonationSec, plantYaw);

            // explodeAt is compared with Unix milliseconds. When bombMsLeft is missing, explodeAt
            // equal to now+5000 gives 5000 and a past explodeAt gives 0. With neither value
            // present, no tick is sent.
            long bombMsLeft = src["bombMsLeft"] != null ? (long)src["bombMsLeft"] : -1L;
            if (bombMsLeft < 0 && explodeAt > 0) {
                long nowUnixMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                bombMsLeft = explodeAt > nowUnixMs ? explodeAt - nowUnixMs : 0L;
            }

            if (bombMsLeft >= 0) {
                OnServerBombTick(bombMsLeft);
            }
        }

        /// <summary>
        /// Accepts an object with x, y and z, where a missing part is 0, so {"x":4} gives (4,0,0).
        /// It also accepts an array of three or more numbers, where [1,2,3] gives (1,2,3) and extra
        /// items are ignored. Anything else, null included, gives Vector3.zero.
        /// </summary>
        private static Vector3 ParseServerWorldPos(JToken token) {
            if (token is JObject o) {
                float x = o["x"] != null ? (float)o["x"] : 0f;
                float y = o["y"] != null ? (float)o["y"] : 0f;
                float z = o["z"] != null ? (float)o["z"] : 0f;
                return new Vector3(x, y, z);
            }

            if (token is JArray arr && arr.Count >= 3) {
                float x = (float)arr[0];
                float y = (float)arr[1];
                float z = (float)arr[2];
                return new Vector3(x, y, z);
            }

            return Vector3.zero;
        }
    }
}

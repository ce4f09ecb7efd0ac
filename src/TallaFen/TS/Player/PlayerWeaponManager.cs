/*
 * Manages one player's first-person weapons. Definitions from GameManager.AllGameWeapons are
 * spawned inactive under WeaponHolder into PlayerInventory, and EquipWeapon tears down the
 * previous CurrentWeapon, hides every slot and activates the chosen one. Most give, remove,
 * grenade and bomb paths finish by equipping through EquipWeapon or EquipWeaponByID, which also
 * resolves the skin, publishes the loadout as player custom properties and sends the third-person
 * weapon RPC. The static instance follows the local human's manager and is kept away from
 * bot-owned ones. At spawn a coroutine waits for Inventory skins and applies them once, setting
 * skinsAppliedAtSpawn, which reapplication passes check first.
 */
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TallaFen.TS.Player
{
    public class PlayerWeaponManager : MonoBehaviour
    {
        public const string AutoSwitchToPickedWeaponPrefKey = "AutoSwitchToPickedUpWeapon";

        /// <summary>
        /// Points at the local human's manager. BindLocalPlayerInstanceIfMine sets it only for a
        /// non-bot manager whose view isMine, on enable, on start and on every equip. OnDestroy
        /// clears it only while it still points at this object, and RestoreLocalHumanInstance can
        /// rebind it.
        /// </summary>
        public static PlayerWeaponManager instance;
        /// <summary>
        /// WeaponID of the last equipped non-grenade weapon, written by RememberFirearmWeapon from
        /// EquipWeapon, and -1 until then. Knives and the bomb are not excluded, so it can hold
        /// either of them.
        /// </summary>
        private int _lastFirearmWeaponId = -1;
        /// <summary>
        /// WeaponID of the last equipped grenade, written by EquipWeapon and EquipGrenadeByKind. It
        /// stays -1 until a grenade is equipped, which makes EquipLastGrenadeWeapon return false.
        /// </summary>
        private int _lastGrenadeWeaponId = -1;
        /// <summary>Skins on starting primary/pistol/knife are applied on the first frame; server RPCs reapply on Start and can strip PBR visibly.</summary>
        public bool skinsAppliedAtSpawn;

        public CharacterController PlayerCharacterController;
        public PlayerMovementController PlayerMovementController;
        public PlayerThirdPersonController ThirdPersonController;
        /// <summary>
        /// Ownership check for binding the static instance and for the per-frame input in Update.
        /// BindLocalPlayerInstanceIfMine falls back to this object's own NetworkView when this
        /// field is unassigned.
        /// </summary>
        public NetworkView PlayerPhotonView;
        public Animator WeaponMovementAnimator;
        public Transform WeaponRecoilHolder;
        /// <summary>
        /// Receives each equipped weapon's WeaponOffset as its local position; ResetWeaponState
        /// zeroes it between the two steps of an equip.
        /// </summary>
        public Transform WeaponOffsetTransform;
        /// <summary>
        /// Parent for every spawned first-person prefab, every skin replacement model and the
        /// spectator ghost; EnsureSpectatorObserverWeapon deactivates all of its children.
        /// </summary>
        public Transform WeaponHolder;
        public AudioSource WeaponAudioSource;

        /// <summary>
        /// Slot order matters: EquipWeapon, TakeWeapon and SwitchController address weapons by
        /// index, and CurrentWeaponInt is an index into this list. Destroyed entries compare equal
        /// to null in Unity until DisableAllWeapons prunes them, which shifts the later indices
        /// down.
        /// </summary>
        public List<GameObject> PlayerInventory = new List<GameObject>();
        public GameObject CurrentWeapon;
        /// <summary>
        /// Index of CurrentWeapon in PlayerInventory, recomputed by IndexOf in EquipWeapon after
        /// pruning. RemoveWeapon resets it to 0 when the current weapon is removed, and
        /// SwitchController cycles forward from it.
        /// </summary>
        public int CurrentWeaponInt = 1;
        [SerializeField] private int fireAudioPoolSize = 10;
        [SerializeField] private float fireSoundVolume = 1.25f;
        /// <summary>
        /// Pool built by EnsureFireAudioPool, with _fireAudioPoolIndex next to it;
        /// PlayOverlappingFireSound plays disposable one-shots and does not read this pool.
        /// </summary>
        private AudioSource[] _fireAudioPool;
        private int _fireAudioPoolIndex;
        /// <summary>
        /// Display-only copy of a weapon used while spectating. EnsureSpectatorObserverWeapon does
        /// not put it into PlayerInventory, and at most one is referenced at a time until
        /// ClearSpectatorObserverWeapon destroys it.
        /// </summary>
        private GameObject _spectatorObserverWeapon;

        /// <summary>
        /// An inspect counts as active while Time.time is before inspectEndTime. Writing 0 ends it
        /// at once, which is how FireWeapon and ReloadWeapon interrupt an inspect.
        /// </summary>
        public bool IsInspecting() => Time.time < inspectEndTime;
        internal float inspectEndTime;

        /// <summary>
        /// Builds the pool lazily, once; later calls return immediately while the array is
        /// non-empty.
        /// </summary>
        private void EnsureFireAudioPool()
        {
            if (_fireAudioPool != null && _fireAudioPool.Length > 0)
                return;
            // At least four sources are created. A size of 10 gives FireAudio_0 through
            // FireAudio_9, and a size of 2 still gives four.
            int n = Mathf.Max(4, fireAudioPoolSize);
            _fireAudioPool = new AudioSource[n];
            for (int i = 0; i < n; i++)
            {
                var child = new GameObject($"FireAudio_{i}");
                child.transform.SetParent(transform, false);
                var src = child.AddComponent<AudioSource>();
                src.playOnAwake = false;
                // spatialBlend 0 makes each source fully 2D, so shot volume does not fall off with
                // distance from the listener.
                src.spatialBlend = 0f;
                src.volume = fireSoundVolume;
                _fireAudioPool[i] = src;
            }
        }

        /// <summary>One-shot from pool each shot — overlapping pistol shots keep sound; does not touch <see cref="WeaponAudioSource"/> (reload/empty).</summary>
        public void PlayOverlappingFireSound(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null)
                return;
            // Volume is 2.5 × the player status shot multiplier × the scale clamped at zero. With
            // a multiplier of 0.8 and a scale of 1 the shot plays at 2.0, and a negative scale
            // plays it silent.
            float finalVolume = 2.5f * PlayerStatusManager.GetWeaponShotVolumeMultiplier() * Mathf.Max(0f, volumeScale);
            PlayerWeapon.PlayDisposable2DOneShot(clip, finalVolume, transform);
        }

        /// <summary>Play weapon animation via PlayerWeapon component</summary>
        public void PlayWeaponAnimation(string triggerName, float duration)
        {
            PlayerWeapon pw = CurrentWeapon?.GetComponent<PlayerWeapon>();
            if (pw == null) return;
            
            // Only weapons with WeaponAnimatorNew react. duration appears only in the log line, so
            // playback length comes from the animator itself.
            if (pw.WeaponAnimatorNew != null)
            {
                pw.PlayNewAnimatorAnimation(triggerName);
                Debug.Log($"[PlayWeaponAnimation] Playing '{triggerName}' with Animator (duration: {duration}s)");
                return;
            }
        }

        /// <summary>
        /// Starts the inspect animation on the current non-grenade weapon and records when it ends.
        /// The RPC to other clients and the timer run only after TryPlayInspectAnimation succeeds,
        /// so a refused inspect leaves remote avatars and IsInspecting untouched.
        /// </summary>
        public void InspectWeapon()
        {
            if (CurrentWeapon == null) return;

            PlayerWeapon pw = CurrentWeapon.GetComponent<PlayerWeapon>();
            if (pw == null) return;
            if (GrenadeUtil.IsGrenadeWeapon(pw))
                return;

            if (!pw.TryPlayInspectAnimation()) return;

            if (pw.PlayerMovementController != null && pw.PlayerMovementController.PlayerThirdPersonController?.ThirdPersonPhotonView != null)
                pw.PlayerMovementController.PlayerThirdPersonController.ThirdPersonPhotonView
                    .RPC("ThirdPersonInspectWeapon", NetworkTargets.Others, null);

            float clipLength = AnimatorClipUtil.GetClipLength(pw.WeaponAnimatorNew, pw.InspectTrigger);
            // A clip length under 0.01 s, such as 0, is replaced by 2 s, giving inspectEndTime =
            // Time.time + 2.
            if (clipLength < 0.01f) clipLength = 2f;
            inspectEndTime = Time.time + clipLength;
        }

        /// <summary>
        /// True when any slot holds this WeaponID; duplicates are allowed and still make it true.
        /// </summary>
        public bool HasWeapon(int weaponID)
        {
            return PlayerInventory.Any(w => w.GetComponent<PlayerWeapon>().WeaponID == weaponID);
        }

        /// <summary>Экипировка по WeaponID из инвентаря игрока (не AllGameWeapons — оружия может быть несколько и с гранатами выдан скин из Inventory).</summary>
        public void EquipWeaponByID(int weaponID)
        {
            NetworkView view = GetComponent<NetworkView>();
            // Each equip rebinds the static instance to this manager when it belongs to the local
            // human.
            BindLocalPlayerInstanceIfMine();
            
            if (VerboseEquipLogs)
                Debug.Log($"[EquipWeaponByID] Ищу оружие ID={weaponID} в инвентаре (всего: {PlayerInventory.Count})");
            
            List<int> matchingSlots = new List<int>();
            for (int i = 0; i < PlayerInventory.Count; i++)
            {
                var instance = PlayerInventory[i].GetComponent<PlayerWeapon>();
                if (VerboseEquipLogs)
                    Debug.Log($"[EquipWeaponByID] - SLOT[{i}] ID={instance.WeaponID} {instance.WeaponName}");

                if (instance.WeaponID == weaponID)
                    matchingSlots.Add(i);
            }

            if (matchingSlots.Count == 0)
            {
                if (VerboseEquipLogs)
                    Debug.LogError($"[EquipWeaponByID] ❌ ОШИБКА: Оружие с ID {weaponID} не найдено в инвентаре!");
                return;
            }

            if (VerboseEquipLogs && matchingSlots.Count > 1)
                Debug.LogWarning($"[EquipWeaponByID] ⚠️  ДУБЛИК! Найдено {matchingSlots.Count} оружий с ID={weaponID}:");
            if (VerboseEquipLogs && matchingSlots.Count > 1)
            {
                foreach (int slotIndex in matchingSlots)
                    Debug.LogWarning($"[EquipWeaponByID]   - SLOT[{slotIndex}]: {PlayerInventory[slotIndex].GetComponent<PlayerWeapon>().WeaponName}");
            }

            int finalSlot = matchingSlots[0];
            if (matchingSlots.Count > 1 && PlayerInventory[matchingSlots[0]].GetComponent<PlayerWeapon>().WeaponType1 == WeaponClass.Knife)
                finalSlot = matchingSlots[matchingSlots.Count - 1];
            
            if (VerboseEquipLogs)
                Debug.Log($"[EquipWeaponByID] ✅ Экипирую оружие ID={weaponID} из SLOT[{finalSlot}]");
            
            EquipWeapon(finalSlot);
        }

        // Методы для работы с бомбой

        // Метод проверки наличия бомбы у игрока

        public bool HasBomb()
        {
            // Without a movement controller the player counts as not carrying the bomb.
            if (PlayerMovementController == null)
                return false;

            return PlayerMovementController.hasBomb;
        }

        public bool IsBombGameModeActive()
        {
            if (GameManager.instance == null || GameManager.instance.CurrentGameType == null)
                return false;

            string code = GameManager.instance.CurrentGameType.GameTypeLoadName;
            // Bomb modes are recognised only by these three GameTypeLoadName codes; Update repeats
            // the same check inline for the G key.
            return code == "BM" || code == "BMNO" || code == "BombMode";
        }

        public int GetBombWeaponId()
        {
            // -1 stands for no GameManager, and IsBombWeaponEquippedNow treats any negative id as
            // unset.
            return GameManager.instance != null ? GameManager.instance.BombWeaponID : -1;
        }

        public bool IsBombWeaponEquippedNow()
        {
            if (CurrentWeapon == null || GameManager.instance == null)
                return false;

            PlayerWeapon pw = CurrentWeapon.GetComponent<PlayerWeapon>();
            if (pw == null)
                return false;

            int bombWeaponId = GetBombWeaponId();
            // Either test is enough: a Bomb-class weapon counts even when BombWeaponID is unset,
            // and the configured bomb id counts whatever its class.
            return pw.WeaponType1 == WeaponClass.Bomb || (bombWeaponId >= 0 && pw.WeaponID == bombWeaponId);
        }

        /// <summary>
        /// Equips the first owned class in the order Rifle, Sniper, SubMachine, Shotgun,
        /// LightMachine, Pistol, Knife, using that class's first slot, and otherwise slot 0.
        /// RemoveWeapon calls it when autoEquip is set. Launcher is not in the order and is only
        /// reached through the slot-0 fallback when it sits first.
        /// </summary>
        public void EquipBestWeaponAfterBombPlant()
        {
            if (HasWeapon(WeaponClass.Rifle))
            {
                EquipWeaponByType(WeaponClass.Rifle);
                return;
            }

            if (HasWeapon(WeaponClass.Sniper))
            {
                EquipWeaponByType(WeaponClass.Sniper);
                return;
            }

            if (HasWeapon(WeaponClass.SubMachine))
            {
                EquipWeaponByType(WeaponClass.SubMachine);
                return;
            }

            if (HasWeapon(WeaponClass.Shotgun))
            {
                EquipWeaponByType(WeaponClass.Shotgun);
                return;
            }

            if (HasWeapon(WeaponClass.LightMachine))
            {
                EquipWeaponByType(WeaponClass.LightMachine);
                return;
            }

            if (HasWeapon(WeaponClass.Pistol))
            {
                EquipWeaponByType(WeaponClass.Pistol);
                return;
            }

            if (HasWeapon(WeaponClass.Knife))
            {
                EquipWeaponByType(WeaponClass.Knife);
                return;
            }

            // Reached only when none of the listed classes is owned; an empty inventory leaves
            // nothing equipped.
            if (PlayerInventory.Count > 0)
                EquipWeapon(0);
        }


        /// <summary>Публичный метод для UI/кнопок.</summary>
        public void FireWeapon()
        {
            if (CurrentWeapon != null)
            {
                PlayerWeapon pw0 = CurrentWeapon.GetComponent<PlayerWeapon>();
                if (pw0 != null && pw0.IsBombWeaponForPlantMode())
                    return;
            }

            if (IsInspecting())
            {
                Debug.Log("[FireWeapon] Inspect interrupted by fire");
                inspectEndTime = 0f;
            }

            if (CurrentWeapon != null)
            {
                PlayerWeapon pw = CurrentWeapon.GetComponent<PlayerWeapon>();
                if (pw != null)
                {
                    pw.WeaponFire();
                }
            }
            else
            {
                Debug.LogWarning("Нет активного оружия для стрельбы.");
            }
        }


        // Методы для удаления оружия
        public void RemoveWeapon(int weaponID, bool autoEquip = true)
        {
            GameObject weaponToRemove = PlayerInventory.FirstOrDefault(w => w.GetComponent<PlayerWeapon>().WeaponID == weaponID);
            if (weaponToRemove != null)
            {
                if (CurrentWeapon == weaponToRemove)
                {
                    CurrentWeapon = null;
                    CurrentWeaponInt = 0;
                }
                PlayerInventory.Remove(weaponToRemove);
                Destroy(weaponToRemove);
                if (autoEquip)
                    EquipBestWeaponAfterBombPlant();
            }
        }

        /// <summary>
        /// Uses the same priority as EquipBestWeaponAfterBombPlant but has no slot-0 fallback. If
        /// none of the seven classes is owned, the current weapon stays as it is.
        /// </summary>
        public void EquipAfterBombDropped()
        {
            if (HasWeapon(WeaponClass.Rifle))
            {
                EquipWeaponByType(WeaponClass.Rifle);
                return;
            }
            if (HasWeapon(WeaponClass.Sniper))
            {
                EquipWeaponByType(WeaponClass.Sniper);
                return;
            }
            if (HasWeapon(WeaponClass.SubMachine))
            {
                EquipWeaponByType(WeaponClass.SubMachine);
                return;
            }
            if (HasWeapon(WeaponClass.Shotgun))
            {
                EquipWeaponByType(WeaponClass.Shotgun);
                return;
            }
            if (HasWeapon(WeaponClass.LightMachine))
            {
                EquipWeaponByType(WeaponClass.LightMachine);
                return;
            }
            if (HasWeapon(WeaponClass.Pistol))
            {
                EquipWeaponByType(WeaponClass.Pistol);
                return;
            }
            if (HasWeapon(WeaponClass.Knife))
            {
                EquipWeaponByType(WeaponClass.Knife);
                return;
            }
        }

        /// <summary>
        /// The matches are copied with ToList before removal because RemoveWeapon edits
        /// PlayerInventory inside the loop. With autoEquip set, every removal reruns the priority
        /// equip.
        /// </summary>
        public void RemoveWeaponByClass(WeaponClass weaponClass, bool autoEquip = true)
        {
            List<GameObject> weaponsToRemove = PlayerInventory
                .Where(w => w != null && w.GetComponent<PlayerWeapon>() != null && w.GetComponent<PlayerWeapon>().WeaponType1 == weaponClass)
                .ToList();

            foreach (var weaponObj in weaponsToRemove)
            {
                int weaponID = weaponObj.GetComponent<PlayerWeapon>().WeaponID;
                RemoveWeapon(weaponID, autoEquip);
            }
        }

        /// <summary>
        /// Полная замена или добавление оружия по классу (например, Pistol) из боевого состояния,
        /// полученного от сервера (оружие, патроны, обоймы).
        /// </summary>
        public void GiveWeaponWithState(int weaponId, int ammoLeft, int clips, int skinId, bool useLocalLoadoutSkinWhenMissing = true, bool? autoEquipIfFirst = null)
        {
            if (!useLocalLoadoutSkinWhenMissing && HasWeapon(weaponId))
                RemoveWeapon(weaponId, false);

            // Only the local-loadout path reaches this point with the weapon still owned, because
            // the authoritative path has just removed it.
            if (HasWeapon(weaponId))
            {
                PlayerWeapon existingWeapon = GetWeaponComponentById(weaponId);
                if (existingWeapon != null)
                {
                    // Ammo is clamped into [0, ClipSize]: 45 with a 30-round clip becomes 30, and
                    // -3 becomes 0. Clips only lose negative values.
                    existingWeapon.Ammoleft = Mathf.Clamp(ammoLeft, 0, existingWeapon.ClipSize);
                    existingWeapon.Clips = Mathf.Max(0, clips);
                    existingWeapon.CurrentWeaponSkinID = skinId;
                    existingWeapon.HasAuthoritativeSkinState = !useLocalLoadoutSkinWhenMissing;
                    // A negative skinId leaves the current materials alone but is still recorded
                    // in CurrentWeaponSkinID.
                    if (skinId >= 0)
                        ApplySkinToWeapon(existingWeapon.gameObject, skinId);
                    return;
                }
            }

            GameManager gameManager = GameManager.instance;
            // An absent GameManager or weapon table, or an id outside AllGameWeapons, ends the
            // call silently before anything is spawned.
            if (gameManager?.AllGameWeapons == null || weaponId < 0 || weaponId >= gameManager.AllGameWeapons.Length)
                return;

            Weapon weaponData = gameManager.AllGameWeapons[weaponId];
            if (weaponData == null || weaponData.FirstPersonPrefab == null || weaponData.FirstPersonPrefab.GetComponent<PlayerWeapon>() == null || (gameManager.NotAllowedWeapons != null && gameManager.NotAllowedWeapons.Contains(weaponId)))
            {
                Debug.LogError($"[PlayerWeaponManager] Не удалось заменить оружие на {weaponId}: отсутствует корректный FirstPersonPrefab или оружие запрещено.");
                return;
            }
            WeaponClass wClass = weaponData.WeaponType;

            // Auto-equip follows autoEquipIfFirst when it is given and otherwise the skin flag, so
            // authoritative calls do not auto-equip unless asked. GiveWeapon still equips only
            // when this is the first weapon and nothing is current.
            GiveWeapon(weaponId, autoEquipIfFirst ?? useLocalLoadoutSkinWhenMissing);
            // The newest slot with this id is taken, since GiveWeapon appends to the end.
            GameObject instance = PlayerInventory.LastOrDefault(w => w != null && w.GetComponent<PlayerWeapon>() != null && w.GetComponent<PlayerWeapon>().WeaponID == weaponId);
            if (instance == null)
            {
                foreach (GameObject weaponObj in PlayerInventory)
                {
                    PlayerWeapon candidate = weaponObj != null ? weaponObj.GetComponent<PlayerWeapon>() : null;
                    if (candidate != null && candidate.WeaponID == weaponId)
                    {
                        instance = weaponObj;
                        break;
                    }
                }
            }

            if (instance == null)
                return;

            PlayerWeapon pw = instance.GetComponent<PlayerWeapon>();
            if (pw == null)
                return;

            // Applies the same clamping as the in-place path above, this time to the new instance.
            pw.Ammoleft = Mathf.Clamp(ammoLeft, 0, pw.ClipSize);
            pw.Clips = Mathf.Max(0, clips);
            pw.CurrentWeaponSkinID = skinId;
            pw.HasAuthoritativeSkinState = !useLocalLoadoutSkinWhenMissing;

            // Применяем скин (сервер из S_WEP, иначе локальный Inventory).
            if (skinId >= 0)
            {
                // The skin is chosen in this order: an explicit id from the caller; for bot owners
                // -1, which only records the id and changes no material; otherwise, on the
                // local-loadout path, the skin the local Inventory holds for this weapon id.
                ApplySkinToWeapon(instance, skinId);
            }
            else if (IsBotWeaponOwner())
            {
                // Боты с skinId=-1 — не применяем локальный скин; мгновенный shader-сток визуально делает их белыми.
                ApplySkinToWeapon(instance, -1);
            }
            else if (useLocalLoadoutSkinWhenMissing && Inventory.instance != null)
            {
                Skin localSkin = Inventory.instance.GetSkin(weaponId, out bool localHas);
                if (localHas && localSkin != null)
                    ApplySkinToWeapon(instance, localSkin.id);
            }

            // Одиночное оружие: новое заменяет старый слот того же класса. Гранаты допускают несколько слотов (HE/Flash/Smoke).
            if (wClass != WeaponClass.Grenade)
            {
                // Only one weapon is kept per non-grenade class. Distinct ids of the same class
                // other than the new one are removed without auto-equip, so if one of them was
                // current, nothing takes its place here.
                foreach (var weaponClass in PlayerInventory
                    .Where(w => w != null && w.GetComponent<PlayerWeapon>() != null && w.GetComponent<PlayerWeapon>().WeaponType1 == wClass && w.GetComponent<PlayerWeapon>().WeaponID != weaponId)
                    .Select(w => w.GetComponent<PlayerWeapon>().WeaponID)
                    .Distinct()
                    .ToList())
                {
                    RemoveWeapon(weaponClass, false);
                }
            }
        }

        /// <summary>
        /// A manager counts as bot-owned when a parent PlayerStats has IsClientBot set or the
        /// owning NetworkView has a negative ownerId; GetComponentInParent also checks this object.
        /// The result gates the static instance, Start's loadout and the draw sound.
        /// </summary>
        private bool IsBotWeaponOwner()
        {
            PlayerStats stats = GetComponentInParent<PlayerStats>();
            if (stats != null && stats.IsClientBot)
                return true;
            NetworkView view = GetComponent<NetworkView>();
            if (view == null)
                view = GetComponentInParent<NetworkView>();
            return view != null && view.ownerId < 0;
        }

        /// <summary>Ботовский PlayerWeaponManager не должен перетирать static instance во время RPC выстрела.</summary>
        public static bool IsBotOwnedManager(PlayerWeaponManager wm)
        {
            // Null-safe wrapper, so static callers can test any manager; a null manager returns
            // false.
            return wm != null && wm.IsBotWeaponOwner();
        }

        private void BindLocalPlayerInstanceIfMine()
        {
            // Bots return early so their equips cannot take the static instance; otherwise it is
            // bound only when the chosen view isMine.
            if (IsBotWeaponOwner())
                return;
            NetworkView view = PlayerPhotonView != null ? PlayerPhotonView : GetComponent<NetworkView>();
            if (view != null && view.isMine)
                instance = this;
        }

        /// <summary>Находит WeaponManager локального игрока, даже если static instance занят ботом.</summary>
        public static PlayerWeaponManager ResolveLocalHumanWeaponManager()
        {
            // The network player's TagObject is tried first and the static instance only as a
            // fallback. A bot-owned result is rejected either way, which leaves null.
            GameObject playerObj = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.TagObject as GameObject : null;
            PlayerWeaponManager wm = playerObj != null ? playerObj.GetComponent<PlayerWeaponManager>() : null;
            if (wm != null && !IsBotOwnedManager(wm))
                return wm;
            if (instance != null && !IsBotOwnedManager(instance))
                return instance;
            return null;
        }

        /// <summary>После боя ботов: вернуть local player instance для 0/1/G.</summary>
        public static void RestoreLocalHumanInstance()
        {
            PlayerWeaponManager local = ResolveLocalHumanWeaponManager();
            // Leaves the static instance unchanged when no human manager is found.
            if (local != null)
                instance = local;
        }

        /// <summary>Скрывает оружие и сбрасывает перезарядку при смерти игрока.</summary>
        public void HideWeaponsOnDeath()
        {
            // The current PlayerWeapon is disabled and its pending Invoke calls are cancelled
            // before every slot is hidden. With CurrentWeapon null, the next EquipWeapon skips the
            // old-weapon teardown. CurrentWeaponInt is left as it is, and the spectator ghost is
            // destroyed too.
            if (CurrentWeapon != null)
            {
                PlayerWeapon pw = CurrentWeapon.GetComponent<PlayerWeapon>();
                if (pw != null)
                {
                    pw.isCurrentlyEquipped = false;
                    pw.enabled = false;
                    pw.CancelInvoke();
                }
                CurrentWeapon.SetActive(false);
            }
            DisableAllWeapons();
            CurrentWeapon = null;
            ClearSpectatorObserverWeapon();
        }

        /// <summary>Переключает на доступное оружие после подбора (pistol → knife).</summary>
        public void SwitchToNextAvailableWeapon()
        {
            // Only pistol and knife are considered, in that order, and SwitchToWeapon takes the
            // first slot of the chosen class.
            if (PlayerInventory.Any(w => w.GetComponent<PlayerWeapon>().WeaponType1 == WeaponClass.Pistol))
            {
                SwitchToWeapon(WeaponClass.Pistol);
                return;
            }
            if (PlayerInventory.Any(w => w.GetComponent<PlayerWeapon>().WeaponType1 == WeaponClass.Knife))
            {
                SwitchToWeapon(WeaponClass.Knife);
                return;
            }
            Debug.LogWarning("Нет доступного оружия для переключения.");
        }

        // Методы для экипировки специфических типов оружия
        public void EquipWeaponByType(WeaponClass weaponType)
        {
            // Takes the first slot of the class; when there is no match the current weapon stays
            // unchanged.
            GameObject weaponToEquip = PlayerInventory.FirstOrDefault(w => w.GetComponent<PlayerWeapon>().WeaponType1 == weaponType);

            if (weaponToEquip != null)
            {
                int weaponIndex = PlayerInventory.IndexOf(weaponToEquip);
                EquipWeapon(weaponIndex);
            }
        }

        /// <summary>
        /// Walks PrimaryWeaponClasses in order and equips the first owned class. Returns true when
        /// that weapon is already out, so callers can stop without re-equipping. Returns false only
        /// when no primary class is owned.
        /// </summary>
        public bool EquipPrimaryWeapon()
        {
            if (PlayerInventory == null)
                return false;

            foreach (WeaponClass weaponClass in PrimaryWeaponClasses)
            {
                PlayerWeapon primary = GetWeaponComponentOfClass(weaponClass);
                if (primary == null)
                    continue;
                if (CurrentWeapon == primary.gameObject && CurrentWeapon.activeSelf)
                    return true;
                EquipWeaponByID(primary.WeaponID);
                return true;
            }
            return false;
        }

        public bool HasWeapon(WeaponClass weaponClass)
        {
            return PlayerInventory.Any(weapon => weapon.GetComponent<PlayerWeapon>().WeaponType1 == weaponClass);
        }

        public PlayerWeapon GetWeaponComponentOfClass(WeaponClass weaponClass)
        {
            // The first slot in inventory order wins, and null slots are skipped.
            foreach (GameObject weaponObj in PlayerInventory)
            {
                if (weaponObj == null) continue;
                PlayerWeapon weapon = weaponObj.GetComponent<PlayerWeapon>();
                if (weapon != null && weapon.WeaponType1 == weaponClass)
                    return weapon;
            }
            return null;
        }

        /// <summary>Оружие инвентаря по WeaponID (скин/патроны при подборе без полной разборки пистолет→кинжал).</summary>
        public PlayerWeapon GetWeaponComponentById(int weaponId)
        {
            // Negative ids, including the -1 used for "none", return null at once.
            if (weaponId < 0) return null;
            foreach (GameObject weaponObj in PlayerInventory)
            {
                if (weaponObj == null) continue;
                PlayerWeapon weapon = weaponObj.GetComponent<PlayerWeapon>();
                if (weapon != null && weapon.WeaponID == weaponId)
                    return weapon;
            }
            return null;
        }

        /// <summary>
        /// Marked as a network RPC entry point. Does nothing when the first weapon of the class is
        /// already current and active; a class that is not owned only logs a warning.
        /// </summary>
        [NetworkRpc]
        public void SwitchToWeapon(WeaponClass weaponClass)
        {
            GameObject weaponToSwitchTo = PlayerInventory.FirstOrDefault(weapon => weapon.GetComponent<PlayerWeapon>().WeaponType1 == weaponClass);

            if (weaponToSwitchTo != null)
            {
                if (CurrentWeapon == weaponToSwitchTo && CurrentWeapon.activeSelf)
                    return;

                int weaponIndex = PlayerInventory.IndexOf(weaponToSwitchTo);
                EquipWeapon(weaponIndex);
            }
            else
            {
                Debug.LogWarning($"Weapon of type {weaponClass} not found in inventory.");
            }
        }
        public void ReloadWeapon()
        {
            // Reloading cancels a running inspect, then defers to PlayerWeapon.ReloadWeapon.
            if (IsInspecting())
            {
                Debug.Log("[ReloadWeapon] Inspect interrupted by reload");
                inspectEndTime = 0f;
            }
            if (CurrentWeapon != null)
            {
                PlayerWeapon pw = CurrentWeapon.GetComponent<PlayerWeapon>();
                if (pw != null)
                {
                    pw.ReloadWeapon();
                    Debug.Log("[ReloadWeapon] Reloading...");
                }
            }
        }
        public bool IsAmmoFull()
        {
            if (CurrentWeapon != null)
            {
                PlayerWeapon pw = CurrentWeapon.GetComponent<PlayerWeapon>();
                // Returns false without a current weapon. "Full" means exactly ClipSize rounds are
                // loaded, whatever the spare clips.
                return pw != null && pw.Ammoleft == pw.ClipSize;
            }
            return false;
        }

        private void Start()
        {
            // Bot-owned managers skip the spawn loadout. Otherwise the knife comes from the
            // Inventory's active knife when that id is positive, else from GameManager's class
            // lookup. It is given with auto-equip, so an empty inventory equips it in slot 0.
            if (IsBotWeaponOwner())
                return;

            int knifeIDForLoadout = -1;
            if (Inventory.instance != null && Inventory.instance.activeKnifeID > 0)
            {
                knifeIDForLoadout = Inventory.instance.activeKnifeID;
            }
            else
            {
                knifeIDForLoadout = GameManager.instance.GetWeaponIDByClass(WeaponClass.Knife);
            }

            GiveWeapon(knifeIDForLoadout, true);

            NetworkView view = GetComponent<NetworkView>();
            BindLocalPlayerInstanceIfMine();

            // The skin coroutine runs only for the owning client and only when the inventory is
            // non-empty.
            if (view != null && view.isMine && PlayerInventory.Count > 0)
            {
                StartCoroutine(EquipWeaponAfterSkinsLoaded());
            }
        }
        
        /// <summary>
        /// Polls every 0.3 s while an Inventory exists and its skins are not loaded, for at most 17
        /// waits: 0.3 × 16 = 4.8 is still under 5, and the 17th wait brings elapsed to 5.1. The
        /// skin pass follows whether or not loading finished. Without an Inventory the wait ends at
        /// once.
        /// </summary>
        private System.Collections.IEnumerator EquipWeaponAfterSkinsLoaded()
        {
            // ✅ КРИТИЧНО: Ждём загрузки скинов перед экипировкой оружия!
            float timeout = 5f;
            float elapsed = 0f;
            
            while (Inventory.instance != null && !Inventory.instance.skinsLoaded && elapsed < timeout)
            {
                yield return new WaitForSeconds(0.3f);
                elapsed += 0.3f;
            }
            
            if (Inventory.instance == null || !Inventory.instance.skinsLoaded)
            {
                Debug.LogWarning("[EquipWeaponAfterSkinsLoaded] ⚠️ Timeout waiting for skins!");
            }

            yield return StartCoroutine(ApplyLoadedSkinsToAllInventoryWeapons());
        }

        private System.Collections.IEnumerator ApplyLoadedSkinsToAllInventoryWeapons()
        {
            // One-time pass over every slot, skipped when skinsAppliedAtSpawn is already set, and
            // weapons carrying a server-authoritative skin keep it. Without an Inventory the flag
            // is still set, and the loadout publish below is skipped.
            if (skinsAppliedAtSpawn)
                yield break;
            if (Inventory.instance == null)
            {
                skinsAppliedAtSpawn = true;
                yield break;
            }

            for (int i = 0; i < PlayerInventory.Count; i++)
            {
                if (PlayerInventory[i] == null) continue;
                PlayerWeapon pw = PlayerInventory[i].GetComponent<PlayerWeapon>();
                if (pw == null || pw.HasAuthoritativeSkinState) continue;

                int lookupKey = pw.WeaponID;
                // Knives look up the active knife id instead of their own: a knife slot with
                // WeaponID 3 and activeKnifeID 27 uses allowedSkins[27].
                if (pw.WeaponType1 == WeaponClass.Knife && Inventory.instance.activeKnifeID > 0)
                    lookupKey = Inventory.instance.activeKnifeID;

                // Skins without a texture are ignored, and that weapon keeps its current look.
                if (Inventory.instance.allowedSkins.TryGetValue(lookupKey, out Skin s) && s != null && s.skinTexture != null)
                {
                    ApplySkinToWeapon(PlayerInventory[i], s.id);
                    pw.CurrentWeaponSkinID = s.id;
                }
            }

            skinsAppliedAtSpawn = true;
            // Гранаты выдаются после первого спавна: публикуем loadout для скинборда даже при нулевых инвентарных скинах.
            PublishServerAuthoritativeLoadout();
            yield return null;
        }

        /// <summary>
        /// Повторно накладывает шмотки из <see cref="Inventory"/> на оружие инвентаря.
        /// </summary>
        public static void ReapplyLocalEquippedSkins()
        {
            // Clearing the flag first is what lets the one-time pass run again. Nothing happens
            // unless a local human manager exists and is active and enabled.
            PlayerWeaponManager mgr = ResolveLocalHumanWeaponManager();
            if (mgr == null || !mgr.isActiveAndEnabled)
                return;
            mgr.skinsAppliedAtSpawn = false;
            mgr.StartCoroutine(mgr.ApplyLoadedSkinsToAllInventoryWeapons());
        }

        /// <summary>
        /// Single-weapon variant. It returns at once when skinsAppliedAtSpawn is set, and every
        /// path that reaches the lookup sets the flag, whether or not a skin was found.
        /// Server-authoritative skins are left untouched here.
        /// </summary>
        private System.Collections.IEnumerator ApplyLoadedSkinsToCurrentWeapon()
        {
            // ✅ КРИТИЧНО: НЕ УДАЛЯЕМ СКИН если уже был применён при спавне!
            if (skinsAppliedAtSpawn)
            {
                Debug.Log("[ApplyLoadedSkinsToCurrentWeapon] 🔒 ЗАЩИТА: Скины уже были применены при спавне. Игнорируем попытку переприменить скины во время матча!");
                yield break;
            }
            
            if (CurrentWeapon == null)
            {
                Debug.LogWarning("[ApplyLoadedSkinsToCurrentWeapon] ⚠️  CurrentWeapon is NULL!");
                yield break;
            }
            
            PlayerWeapon currentWeaponPW = CurrentWeapon.GetComponent<PlayerWeapon>();
            if (currentWeaponPW == null)
            {
                Debug.LogError("[ApplyLoadedSkinsToCurrentWeapon] ❌ PlayerWeapon script not found!");
                yield break;
            }
            
            int weaponID = currentWeaponPW.WeaponID;
            Debug.Log($"[ApplyLoadedSkinsToCurrentWeapon] 🔍 Проверяю скин для оружия ID={weaponID}");

            if (!currentWeaponPW.HasAuthoritativeSkinState && Inventory.instance.allowedSkins.TryGetValue(weaponID, out Skin s))
            {
                if (s != null && s.skinTexture != null)
                {
                    Debug.Log($"[ApplyLoadedSkinsToCurrentWeapon] ✅ FOUND SKIN: {s.name} для оружия ID={weaponID}");
                    
                    Debug.Log($"[ApplyLoadedSkinsToCurrentWeapon] 🎨 Применяю скин локально...");
                    ApplySkinToWeapon(CurrentWeapon, s.id);
                    currentWeaponPW.CurrentWeaponSkinID = s.id;

                    Debug.Log($"[ApplyLoadedSkinsToCurrentWeapon] ✅ СКИН ПРИМЕНЁН! skinID={s.id}");
                    skinsAppliedAtSpawn = true;
                }
                else
                {
                    Debug.LogWarning($"[ApplyLoadedSkinsToCurrentWeapon] ⚠️  Skin found for ID={weaponID} but is NULL or has no texture!");
                    skinsAppliedAtSpawn = true; // ✅ Даже с дефолтом - сохрани состояние!
                }
            }
            else
            {
                Debug.Log($"[ApplyLoadedSkinsToCurrentWeapon] ℹ️  Нет скина в allowedSkins для оружия ID={weaponID} (используется дефолт)");
                skinsAppliedAtSpawn = true; // ✅ И при дефолте сохраняй, что были проверены!
            }
            yield return null;
        }

        private void OnEnable()
        {
            // Re-enabling the player object rebinds the static instance when this manager belongs
            // to the local human.
            GetComponent<NetworkView>();
            BindLocalPlayerInstanceIfMine();

        }

        private void OnDestroy()
        {
            // The static reference is cleared only when it points at this manager, so destroying
            // another player's or a bot's manager leaves the local binding intact.
            if (instance == this)
                instance = null;
        }

        private void Update()
        {


            // Per-frame input runs only for the owning, alive player whose third-person controller
            // is active in the hierarchy: weapon cycling first, then the G key.
            if (PlayerPhotonView != null
                && PlayerPhotonView.isMine
                && ThirdPersonController != null
                && ThirdPersonController.gameObject.activeInHierarchy
                && PlayerMovementController != null
                && PlayerMovementController.PlayerStatistics != null
                && PlayerMovementController.PlayerStatistics.isAlive)
            {
                SwitchController();



                // G is ignored while controls are frozen. In bomb modes it needs the bomb flag and
                // a valid BombWeaponID, gives the bomb weapon if it is absent and equips it unless
                // it is already current. In other modes WeaponID 10 is equipped when owned.
                if (!PlayerInputManager.instance.FreezePlayerControls && PlayerInputManager.PcKeyDown(KeyCode.G))
                {
                    string bombModeCode = GameManager.instance != null && GameManager.instance.CurrentGameType != null
                        ? GameManager.instance.CurrentGameType.GameTypeLoadName
                        : "";
                    if (bombModeCode == "BM" || bombModeCode == "BMNO" || bombModeCode == "BombMode")
                    {
                        if (PlayerMovementController == null || !PlayerMovementController.hasBomb)
                            return;

                        int bombWeaponId = GameManager.instance.BombWeaponID;
                        if (GameManager.instance.AllGameWeapons == null || bombWeaponId < 0 || bombWeaponId >= GameManager.instance.AllGameWeapons.Length || GameManager.instance.AllGameWeapons[bombWeaponId] == null)
                            return;

                        // GiveWeapon equips on its own only when the inventory was empty, so the
                        // explicit equip below is still needed.
                        if (!HasWeapon(bombWeaponId))
                            GiveWeapon(bombWeaponId);

                        if (CurrentWeapon != null)
                        {
                            PlayerWeapon current = CurrentWeapon.GetComponent<PlayerWeapon>();
                            if (current != null && current.WeaponID == bombWeaponId)
                                return;
                        }

                        EquipWeaponByID(bombWeaponId);
                    }
                    else if (HasWeapon(10))
                    {
                        if (CurrentWeapon != null && CurrentWeapon.GetComponent<PlayerWeapon>().WeaponID == 10)
                            return;

                        EquipWeaponByID(10);
                    }
                    else
                    {
                        Debug.LogWarning("Бомба отсутствует в инвентаре.");
                    }
                }
            }
        }



        /// <summary>
        /// Drives the "Movement" animator float with 0.2 s damping: 1 when running on the ground,
        /// 0.5 when walking, and 0 when airborne, standing still or with frozen controls. Moving on
        /// the ground in any other walking state sends no value, so the last one is held.
        /// </summary>
        private void WeaponMovementAnimationController()
        {
            if (!PlayerInputManager.instance.FreezePlayerControls)
            {
                // Without a movement controller, grounding comes from the CharacterController and
                // the ground-movement branch is never taken.
                bool grounded = PlayerMovementController != null ? PlayerMovementController.IsGrounded : (PlayerCharacterController != null && PlayerCharacterController.isGrounded);

                // --- Отслеживание падения и приземления ---
                if (PlayerMovementController != null && PlayerMovementController.WasStanding && !grounded)
                {
                    // Игрок только что сорвался с края
                    PlayerMovementController.WasStanding = false;
                }
                else if (PlayerMovementController != null && !PlayerMovementController.WasStanding && grounded)
                {
                    // Игрок приземлился
                    PlayerMovementController.WasStanding = true;
                }

                // --- Логика анимаций ---
                if (grounded && PlayerMovementController != null && PlayerMovementController.PlayerMovementVelocity > 0)
                {
                    // Игрок двигается по земле
                    if (PlayerMovementController.PlayerWalkingState == WalkingState.Running)
                    {
                        // Для бега
                        WeaponMovementAnimator.SetFloat("Movement", 1f, 0.2f, Time.deltaTime);
                    }
                    else if (PlayerMovementController.PlayerWalkingState == WalkingState.Walking)
                    {
                        // Для ходьбы
                        WeaponMovementAnimator.SetFloat("Movement", 0.5f, 0.2f, Time.deltaTime);
                    }
                }
                else
                {
                    // Если не двигается по земле (или в воздухе), выключаем анимацию движения
                    WeaponMovementAnimator.SetFloat("Movement", 0f, 0.2f, Time.deltaTime);
                }
            }
            else
            {
                // Если управление заморожено
                WeaponMovementAnimator.SetFloat("Movement", 0f, 0.2f, Time.deltaTime);
            }
        }

        /// <summary>Выдаёт гранату, не сбрасывая патроны/боезапас уже в инвентаре.</summary>
        public void GiveGrenade(int weaponId, bool autoEquipIfFirst = true)
        {
            // Gives the grenade if it is missing, then sets the first slot with this id to one
            // grenade and no clips, whether that slot was just spawned or already owned.
            GiveWeapon(weaponId, autoEquipIfFirst);
            for (int i = 0; i < PlayerInventory.Count; i++)
            {
                PlayerWeapon gw = PlayerInventory[i] != null ? PlayerInventory[i].GetComponent<PlayerWeapon>() : null;
                if (gw != null && gw.WeaponID == weaponId)
                {
                    gw.Ammoleft = 1;
                    gw.Clips = 0;
                    break;
                }
            }
        }

        public void RemoveGrenadesOfKind(GrenadeKind kind, bool switchIfEquipped = true)
        {
            if (kind == GrenadeKind.None)
                return;

            // Walks backwards because TakeWeapon removes the slot. If the removed grenade was held
            // and switching is on, the first pistol is equipped; without a pistol nothing is.
            for (int i = PlayerInventory.Count - 1; i >= 0; i--)
            {
                PlayerWeapon pw = PlayerInventory[i] != null ? PlayerInventory[i].GetComponent<PlayerWeapon>() : null;
                if (pw == null || !GrenadeUtil.IsGrenadeWeapon(pw) || GrenadeUtil.GetKind(pw) != kind)
                    continue;

                bool wasEquipped = CurrentWeapon == PlayerInventory[i];
                TakeWeapon(i);
                if (wasEquipped && switchIfEquipped)
                    EquipWeaponByType(WeaponClass.Pistol);
            }
        }

        /// <summary>Удаляет гранату после броска и возвращает приоритетное пушка/пистолет/инвентарь.</summary>
        public void ConsumeGrenadeAfterThrow(int weaponId)
        {
            // The dev infinite-grenade mode skips consumption entirely, and in the New2027 mode
            // WeaponID 14 is refilled to one instead of removed.
            if (DevModAccess.IsVerified && DevModMenu.InfiniteGrenades)
                return;

            if (GameManager.instance != null && GameManager.instance.IsNew2027GameMode() && weaponId == 14)
            {
                PlayerWeapon pw = GetWeaponComponentById(weaponId);
                if (pw != null)
                {
                    pw.Ammoleft = 1;
                    pw.Clips = 0;
                }
                else
                {
                    Debug.LogError("[New2027] Thrown snowball weapon is missing from the hunter inventory.");
                }
                return;
            }

            // The backward scan removes the last slot with this id. A grenade that was not held
            // simply disappears. A held one is replaced by, in order: the remembered firearm for
            // client bots, a primary, the first pistol, then slot 0.
            for (int i = PlayerInventory.Count - 1; i >= 0; i--)
            {
                PlayerWeapon pw = PlayerInventory[i] != null ? PlayerInventory[i].GetComponent<PlayerWeapon>() : null;
                if (pw == null || pw.WeaponID != weaponId)
                    continue;
                bool wasEquipped = CurrentWeapon == PlayerInventory[i];
                TakeWeapon(i);
                if (!wasEquipped)
                    break;
                if (IsBotWeaponOwner())
                {
                    PlayerStats stats = GetComponent<PlayerStats>();
                    if (stats != null && stats.IsClientBot && _lastFirearmWeaponId >= 0 && HasWeapon(_lastFirearmWeaponId))
                    {
                        EquipWeaponByID(_lastFirearmWeaponId);
                        break;
                    }
                }
                if (EquipPrimaryWeapon())
                    break;
                if (HasWeapon(WeaponClass.Pistol))
                {
                    EquipWeaponByType(WeaponClass.Pistol);
                    break;
                }
                if (PlayerInventory.Count > 0)
                    EquipWeapon(0);
                break;
            }
        }

        public List<PlayerWeapon> GetOwnedGrenadeWeapons()
        {
            // Builds a new list on every call, in inventory order, skipping null slots.
            List<PlayerWeapon> result = new List<PlayerWeapon>();
            for (int i = 0; i < PlayerInventory.Count; i++)
            {
                PlayerWeapon pw = PlayerInventory[i] != null ? PlayerInventory[i].GetComponent<PlayerWeapon>() : null;
                if (pw != null && GrenadeUtil.IsGrenadeWeapon(pw))
                    result.Add(pw);
            }
            return result;
        }

        public PlayerWeapon GetFirstOwnedGrenadeWeapon()
        {
            for (int i = 0; i < PlayerInventory.Count; i++)
            {
                GameObject obj = PlayerInventory[i];
                PlayerWeapon pw = obj != null ? obj.GetComponent<PlayerWeapon>() : null;
                if (pw != null && GrenadeUtil.IsGrenadeWeapon(pw))
                    return pw;
            }
            return null;
        }

        public PlayerWeapon GetOwnedGrenadeWeapon(GrenadeKind kind)
        {
            if (kind == GrenadeKind.None)
                return null;

            for (int i = 0; i < PlayerInventory.Count; i++)
            {
                GameObject obj = PlayerInventory[i];
                PlayerWeapon pw = obj != null ? obj.GetComponent<PlayerWeapon>() : null;
                if (pw != null && GrenadeUtil.IsGrenadeWeapon(pw) && GrenadeUtil.GetKind(pw) == kind)
                    return pw;
            }
            return null;
        }

        public bool HasOwnedGrenadeWeapons()
        {
            return GetFirstOwnedGrenadeWeapon() != null;
        }

        /// <summary>ID последнего оружия основного слота (пушка/пистолет), не гранаты и не нож.</summary>
        public int GetLastFirearmWeaponId()
        {
            // Returns the raw remembered id, -1 when nothing is remembered. RememberFirearmWeapon
            // excludes only grenades, so this may be a knife or bomb id.
            return _lastFirearmWeaponId;
        }

        public PlayerWeapon GetEquippedFirearmWeapon()
        {
            // The remembered weapon is returned while it is still owned and not a grenade.
            // Otherwise the priority search decides, so a removed firearm falls back to the best
            // owned one, or to null.
            if (_lastFirearmWeaponId < 0)
                return FindPrimaryWeaponInInventory();

            for (int i = 0; i < PlayerInventory.Count; i++)
            {
                PlayerWeapon pw = PlayerInventory[i] != null ? PlayerInventory[i].GetComponent<PlayerWeapon>() : null;
                if (pw != null && pw.WeaponID == _lastFirearmWeaponId && !GrenadeUtil.IsGrenadeWeapon(pw))
                    return pw;
            }
            return FindPrimaryWeaponInInventory();
        }

        private PlayerWeapon FindPrimaryWeaponInInventory()
        {
            // Priority is Rifle, Sniper, SubMachine, Shotgun, LightMachine, Launcher, then Pistol;
            // knives, grenades and bombs are never returned.
            WeaponClass[] priority =
            {
                WeaponClass.Rifle, WeaponClass.Sniper, WeaponClass.SubMachine,
                WeaponClass.Shotgun, WeaponClass.LightMachine, WeaponClass.Launcher,
                WeaponClass.Pistol
            };
            foreach (WeaponClass wc in priority)
            {
                for (int i = 0; i < PlayerInventory.Count; i++)
                {
                    PlayerWeapon pw = PlayerInventory[i] != null ? PlayerInventory[i].GetComponent<PlayerWeapon>() : null;
                    if (pw != null && pw.WeaponType1 == wc)
                        return pw;
                }
            }
            return null;
        }

        public bool EquipLastFirearmWeapon()
        {
            // Returns false when no firearm is found; otherwise equips through EquipWeaponByID,
            // with its slot choice for duplicate ids.
            PlayerWeapon firearm = GetEquippedFirearmWeapon();
            if (firearm == null)
                return false;
            EquipWeaponByID(firearm.WeaponID);
            return true;
        }

        public bool EquipGrenadeByKind(GrenadeKind kind)
        {
            // The first grenade slot of the kind is equipped by index. Kind None or no match
            // returns false and leaves the current weapon alone.
            if (kind == GrenadeKind.None)
                return false;

            for (int i = 0; i < PlayerInventory.Count; i++)
            {
                GameObject obj = PlayerInventory[i];
                PlayerWeapon pw = obj != null ? obj.GetComponent<PlayerWeapon>() : null;
                if (pw == null || !GrenadeUtil.IsGrenadeWeapon(pw) || GrenadeUtil.GetKind(pw) != kind)
                    continue;
                _lastGrenadeWeaponId = pw.WeaponID;
                EquipWeapon(i);
                return true;
            }
            return false;
        }

        public bool EquipLastGrenadeWeapon()
        {
            // Fails when nothing is remembered, or when the remembered id is no longer owned or no
            // longer a grenade.
            if (_lastGrenadeWeaponId < 0)
                return false;

            PlayerWeapon last = GetWeaponComponentById(_lastGrenadeWeaponId);
            if (last == null || !GrenadeUtil.IsGrenadeWeapon(last))
                return false;

            EquipWeaponByID(last.WeaponID);
            return true;
        }

        private void RememberFirearmWeapon(PlayerWeapon pw)
        {
            // Grenades never overwrite the remembered weapon, so code that returns after a throw
            // goes back to the previous non-grenade.
            if (pw != null && !GrenadeUtil.IsGrenadeWeapon(pw))
                _lastFirearmWeaponId = pw.WeaponID;
        }

        private static bool CanSyncThirdPersonWeapon(int weaponId)
        {
            GameManager gm = GameManager.instance;
            if (gm == null || gm.AllGameWeapons == null)
                return false;
            if (weaponId < 0 || weaponId >= gm.AllGameWeapons.Length)
                return false;
            Weapon def = gm.AllGameWeapons[weaponId];
            // Third-person sync is sent only for ids whose definition has a ThirdPersonPrefab.
            return def != null && def.ThirdPersonPrefab != null;
        }

        public GameObject EnsureSpectatorObserverWeapon(int weaponId, int skinId = -1)
        {
            // Shows a first-person copy of a weapon while spectating. The ghost is reused for the
            // same id, with the skin reapplied when one is given, and replaced for a different id.
            // Returns null for an invalid id, a missing WeaponHolder or a definition without a
            // first-person prefab.
            if (WeaponHolder == null || GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
                return null;
            if (weaponId < 0 || weaponId >= GameManager.instance.AllGameWeapons.Length)
                return null;

            if (_spectatorObserverWeapon != null)
            {
                PlayerWeapon existing = _spectatorObserverWeapon.GetComponent<PlayerWeapon>();
                if (existing != null && existing.WeaponID == weaponId)
                {
                    if (skinId >= 0)
                        ApplySkinToWeapon(_spectatorObserverWeapon, skinId);
                    return _spectatorObserverWeapon;
                }
                ClearSpectatorObserverWeapon();
            }

            Weapon def = GameManager.instance.AllGameWeapons[weaponId];
            if (def == null || def.FirstPersonPrefab == null)
                return null;

            // _spectatorObserverWeapon is null at this point, so every child is hidden, including
            // the old ghost still waiting for its deferred Destroy.
            foreach (Transform ws in WeaponHolder)
            {
                GameObject go = ws.gameObject;
                if (go != _spectatorObserverWeapon)
                    go.SetActive(false);
            }

            _spectatorObserverWeapon = Instantiate(def.FirstPersonPrefab, WeaponHolder);
            if (_spectatorObserverWeapon == null)
                return null;

            PlayerWeapon pw = _spectatorObserverWeapon.GetComponent<PlayerWeapon>();
            if (pw != null)
            {
                // Metadata is initialized before the object is activated and configured as a
                // mirror.
                pw.InitializeWeaponMetadata(weaponId, def);
                _spectatorObserverWeapon.SetActive(true);
                pw.ConfigureForSpectatorMirror(PlayerMovementController, this);
                // 1PS ghost: позиция из WeaponOffset, как при обычном equip'е.
                WeaponHolder.localPosition = pw.WeaponOffset;
                // Both offset transforms take the weapon's WeaponOffset, as a normal equip does.
                if (WeaponOffsetTransform != null)
                    WeaponOffsetTransform.localPosition = pw.WeaponOffset;
                // World models are hidden on the root and on every nested PlayerWeapon, inactive
                // ones included.
                pw.HideWorldModelForSpectator();
                foreach (PlayerWeapon nested in _spectatorObserverWeapon.GetComponentsInChildren<PlayerWeapon>(true))
                    nested.HideWorldModelForSpectator();
                if (skinId >= 0)
                    ApplySkinToWeapon(_spectatorObserverWeapon, skinId);
            }

            // With a movement controller, the third-person avatar enters observation mode; without
            // one, the ghost's rotation is reset.
            if (PlayerMovementController != null)
            {
                PlayerMovementController.PlayerThirdPersonController?.SetSpectatorObservationMode(true);
            }
            else
            {
                _spectatorObserverWeapon.transform.localRotation = Quaternion.identity;
            }
            return _spectatorObserverWeapon;
        }

        public void ClearSpectatorObserverWeapon()
        {
            if (_spectatorObserverWeapon != null)
            {
                // Destroy completes at the end of the frame. The reference is cleared now so that
                // a call later in the same frame builds a new ghost.
                Destroy(_spectatorObserverWeapon);
                _spectatorObserverWeapon = null;
            }
        }


        // Методы для выдачи нового оружия
        public void GiveWeapon(int WeaponID, bool autoEquipIfFirst = true)
        {
            // Spawns a weapon by definition index, inactive, at the end of PlayerInventory. Owning
            // the id already makes the call a no-op, and that check runs before the range test.
            // Null definitions and ids in NotAllowedWeapons are refused with a log.
            if (GameManager.instance == null || GameManager.instance.AllGameWeapons == null)
            {
                Debug.LogError($"[PlayerWeaponManager] Нельзя выдать оружие {WeaponID}: GameManager.AllGameWeapons не инициализирован.");
                return;
            }

            if (HasWeapon(WeaponID))
                return;

            if (WeaponID >= GameManager.instance.AllGameWeapons.Length || WeaponID < 0)
            {
                Debug.LogError("WeaponID is out of range: " + WeaponID);
                return;
            }

            if (GameManager.instance.AllGameWeapons[WeaponID] != null && !GameManager.instance.NotAllowedWeapons.Contains(WeaponID))
            {
                Weapon Weapon = GameManager.instance.AllGameWeapons[WeaponID];
                if (Weapon.FirstPersonPrefab == null)
                {
                    Debug.LogError($"[PlayerWeaponManager] WeaponID={WeaponID} ({Weapon.WeaponName}) не выдан: FirstPersonPrefab не назначен в WeaponDefinition.");
                    return;
                }
                GameObject weaponSpawn = Instantiate(Weapon.FirstPersonPrefab, WeaponHolder);
                if (weaponSpawn != null)
                {
                    // Spawned inactive; EquipWeapon is what activates a slot.
                    weaponSpawn.SetActive(false);
                    PlayerInventory.Add(weaponSpawn);

                    var pw = weaponSpawn.GetComponent<PlayerWeapon>();
                    if (pw != null)
                    {
                        pw.InitializeWeaponMetadata(WeaponID, Weapon);
                        if (GameManager.instance != null && GameManager.instance.AllGameWeapons != null
                            && WeaponID >= 0 && WeaponID < GameManager.instance.AllGameWeapons.Length)
                        {
                            // canAim is copied from the definition, replacing whatever value the
                            // prefab holds.
                            pw.canAim = GameManager.instance.AllGameWeapons[WeaponID].canAim;
                        }

                        // Публичная поверхность WeaponDefinition->FirstPersonPrefab->PlayerWeapon->WorldModel:
                        // первый человек не должен визуализировать ассет.
                        if (pw.WorldModel != null && PlayerWeapon.IsSceneHierarchyInstance(pw.WorldModel))
                        {
                            // The world model is hidden and reparented under the weapon root,
                            // keeping its local transform values.
                            pw.WorldModel.SetActive(false);
                            pw.WorldModel.transform.SetParent(pw.transform, false);
                        }
                    }

                    // Auto-equip happens only for the very first weapon with nothing current: an
                    // empty inventory equips slot 0, and later gives leave the new weapon
                    // inactive.
                    if (autoEquipIfFirst && CurrentWeapon == null && PlayerInventory.Count == 1)
                        EquipWeapon(0);
                }
            }
            else
            {
                if (GameManager.instance.AllGameWeapons[WeaponID] == null)
                    Debug.LogError("Cant find: unknown of type weaponfile with that name!");
                else if (GameManager.instance.NotAllowedWeapons.Contains(WeaponID))
                    Debug.LogError("This weapon is disabled by the server!");
            }
        }

        /// <summary>Pickin item behaviour: выдаёт оружие полностью заряженным (ammoLeft=ClipSize, clips=Clips) с серверным скином.</summary>
        public void GiveWeaponFull(int weaponId)
        {
            // Full ammo comes from the prefab: ClipSize 30 and Clips 3 give 30 loaded and 3 spare.
            // The skin prefers allowedSkins, then Inventory.GetSkin, else -1. GiveWeaponWithState
            // on the local-loadout path then refills an owned copy in place or spawns a new one.
            if (GameManager.instance?.AllGameWeapons == null || weaponId < 0 || weaponId >= GameManager.instance.AllGameWeapons.Length)
                return;
            GameObject prefab = GameManager.instance.AllGameWeapons[weaponId]?.FirstPersonPrefab;
            if (prefab == null)
                return;
            PlayerWeapon tmpl = prefab.GetComponent<PlayerWeapon>();
            if (tmpl == null)
                return;
            int fullAmmo = tmpl.ClipSize;
            int fullClips = tmpl.Clips;
            int skinId = -1;
            if (Inventory.instance != null && Inventory.instance.allowedSkins.TryGetValue(weaponId, out Skin skinForWeapon) && skinForWeapon != null)
                skinId = skinForWeapon.id;
            else if (Inventory.instance != null)
            {
                Skin s = Inventory.instance.GetSkin(weaponId, out bool hasSkin);
                if (hasSkin && s != null)
                    skinId = s.id;
            }
            GiveWeaponWithState(weaponId, fullAmmo, fullClips, skinId);
        }

        /// <summary>
        /// Патроны и обоймы по префабу <see cref="Weapon.FirstPersonPrefab"/> (та же «норма», что при первом спавне уже заспавненного оружия в GiveWeapon).
        /// После смены расходуемого боезапаса — вернуть в боевой лимит для карт.
        /// </summary>
        public void RefillFirearmsToDefaultAmmo()
        {
            // Knives, grenades and bombs are skipped, and every other slot gets its prefab's
            // ClipSize and Clips through ApplyServerAmmoSnapshot. Ids outside the table or without
            // a prefab are left untouched.
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
            if (weapons == null || PlayerInventory == null)
                return;

            foreach (GameObject wo in PlayerInventory)
            {
                PlayerWeapon pw = wo != null ? wo.GetComponent<PlayerWeapon>() : null;
                if (pw == null || pw.WeaponType1 == WeaponClass.Knife || pw.WeaponType1 == WeaponClass.Grenade || pw.WeaponType1 == WeaponClass.Bomb)
                    continue;
                int id = pw.WeaponID;
                if (id < 0 || id >= weapons.Length || weapons[id]?.FirstPersonPrefab == null)
                    continue;
                PlayerWeapon pref = weapons[id].FirstPersonPrefab.GetComponent<PlayerWeapon>();
                if (pref == null)
                    continue;
                pw.ApplyServerAmmoSnapshot(pref.ClipSize, pref.Clips, true);
            }
        }

        public void PublishServerAuthoritativeLoadout()
        {
            // Runs only in server-authoritative TDM rooms that have a local network player. Each
            // slot's WeaponID and skin template id are written as player custom properties, with
            // -1 for an empty slot. It runs on every EquipWeapon and after the spawn skin pass.
            if (!MultiplayerNetwork.IsServerAuthoritativeTdmRoom || MultiplayerNetwork.player == null || PlayerInventory == null)
                return;

            PlayerWeapon primary = null;
            // The primary is the first owned class in PrimaryWeaponClasses order, so a rifle
            // outranks a sniper when both are owned.
            foreach (WeaponClass weaponClass in PrimaryWeaponClasses)
            {
                primary = GetWeaponComponentOfClass(weaponClass);
                if (primary != null)
                    break;
            }
            PlayerWeapon pistol = GetWeaponComponentOfClass(WeaponClass.Pistol);
            PlayerWeapon knife = GetWeaponComponentOfClass(WeaponClass.Knife);
            PlayerWeapon heGrenade = FindGrenadeWeaponForLoadout(GrenadeKind.HE);
            PlayerWeapon flashGrenade = FindGrenadeWeaponForLoadout(GrenadeKind.Flash);
            PlayerWeapon smokeGrenade = FindGrenadeWeaponForLoadout(GrenadeKind.Smoke);

            Hashtable loadout = new Hashtable
            {
                ["shopPrimary"] = primary != null ? primary.WeaponID : -1,
                ["shopPistol"] = pistol != null ? pistol.WeaponID : -1,
                ["shopKnife"] = knife != null ? knife.WeaponID : -1,
                ["shopGrenadeHE"] = heGrenade != null ? heGrenade.WeaponID : -1,
                ["shopGrenadeFlash"] = flashGrenade != null ? flashGrenade.WeaponID : -1,
                ["shopGrenadeSmoke"] = smokeGrenade != null ? smokeGrenade.WeaponID : -1,
                ["shopPrimarySkin"] = GetLoadoutSkinId(primary),
                ["shopPistolSkin"] = GetLoadoutSkinId(pistol),
                ["shopKnifeSkin"] = GetLoadoutSkinId(knife),
                ["shopGrenadeHESkin"] = GetLoadoutSkinId(heGrenade),
                ["shopGrenadeFlashSkin"] = GetLoadoutSkinId(flashGrenade),
                ["shopGrenadeSmokeSkin"] = GetLoadoutSkinId(smokeGrenade),
            };
            MultiplayerNetwork.player.SetCustomProperties(loadout);
        }

        /// <summary>Гранатный слот в реальном боекомплекте.</summary>
        private PlayerWeapon FindGrenadeWeaponForLoadout(GrenadeKind kind)
        {
            // Matches on GrenadeUtil.GetKind alone and returns the first slot in inventory order.
            if (PlayerInventory == null)
                return null;
            foreach (GameObject weaponObj in PlayerInventory)
            {
                PlayerWeapon pw = weaponObj != null ? weaponObj.GetComponent<PlayerWeapon>() : null;
                if (pw != null && GrenadeUtil.GetKind(pw) == kind)
                    return pw;
            }
            return null;
        }

        /// <summary>Тот же идентификатор, что ключ в Inventory.activeSkins / allowedSkins.</summary>
        private static int GetLoadoutSkinId(PlayerWeapon weapon)
        {
            // Prefers the weapon's recorded skin, then the Inventory's allowed skin for its
            // WeaponID; both are mapped through ResolveSkinTemplateId, and -1 is returned when
            // neither exists.
            if (weapon == null)
                return -1;
            if (weapon.CurrentWeaponSkinID >= 0)
                return DevModMenuActions.ResolveSkinTemplateId(weapon.CurrentWeaponSkinID);
            if (Inventory.instance != null && Inventory.instance.allowedSkins.TryGetValue(weapon.WeaponID, out Skin s) && s != null)
                return DevModMenuActions.ResolveSkinTemplateId(s.id);
            return -1;
        }

        public void SwitchController()
        {
            // Moves to the next usable slot when NextWeapon is set, the player is not aiming and
            // at least two weapons are owned. Nothing happens while the current weapon's draw
            // animation is playing.
            PlayerWeapon drawPw = CurrentWeapon != null ? CurrentWeapon.GetComponent<PlayerWeapon>() : null;
            if (drawPw != null && drawPw.IsDrawAnimationPlaying())
                return;
            if (PlayerInputManager.instance.NextWeapon && !PlayerInputManager.instance.Aim && PlayerInventory.Count > 1)
            {
                int count = PlayerInventory.Count;
                int next = CurrentWeaponInt;
                bool found = false;
                // Offsets run from 1 to count, so the scan ends back at the current slot. With
                // four slots, current 1, slot 2 a grenade and slot 3 a pistol, slot 3 is chosen.
                // If slots 2, 3 and 0 are all grenades or bombs, the scan lands on 1 and nothing
                // changes.
                for (int offset = 1; offset <= count; offset++)
                {
                    int idx = (CurrentWeaponInt + offset) % count;
                    GameObject weaponObj = PlayerInventory[idx];
                    if (weaponObj == null)
                        continue;
                    PlayerWeapon pw = weaponObj.GetComponent<PlayerWeapon>();
                    if (pw == null)
                        continue;
                    if (pw.WeaponType1 == WeaponClass.Bomb)
                        continue;
                    if (GrenadeUtil.IsGrenadeWeapon(pw))
                        continue;
                    next = idx;
                    found = true;
                    break;
                }

                if (found && next != CurrentWeaponInt)
                {
                    CurrentWeaponInt = next;
                    EquipWeapon(CurrentWeaponInt);
                }
                // The press is consumed even when no switch happened. While aiming, the flag is
                // not cleared, so it takes effect once aiming stops.
                PlayerInputManager.instance.NextWeapon = false;
            }
        }

        // Удаление оружия
        public void TakeWeapon(int WeaponSlot)
        {
            // Removes the slot and destroys its object. Another weapon that was active is shown
            // again after DisableAllWeapons. When the removed weapon was current, nothing is shown
            // and CurrentWeapon is not reassigned here, which leaves a replacement to the caller.
            if (PlayerInventory[WeaponSlot] != null)
            {
                GameObject removed = PlayerInventory[WeaponSlot];
                bool keepCurrentActive = CurrentWeapon != null && CurrentWeapon != removed && CurrentWeapon.activeSelf;
                DisableAllWeapons();
                Destroy(removed);
                PlayerInventory.Remove(removed);
                if (keepCurrentActive)
                    CurrentWeapon.SetActive(true);
            }
        }

        private void DisableAllWeapons()
        {
            // Runs backwards so that RemoveAt on destroyed entries, which Unity compares equal to
            // null, does not skip the next slot.
            for (int weaponIndex = PlayerInventory.Count - 1; weaponIndex >= 0; weaponIndex--)
            {
                if (PlayerInventory[weaponIndex] == null)
                {
                    PlayerInventory.RemoveAt(weaponIndex);
                    continue;
                }
                PlayerInventory[weaponIndex].SetActive(false);
            }
        }

        /// <summary>
        /// Gates the diagnostic logs in EquipWeapon and EquipWeaponByID; false keeps them silent.
        /// </summary>
        private static readonly bool VerboseEquipLogs = false;
        /// <summary>
        /// Priority order that EquipPrimaryWeapon and PublishServerAuthoritativeLoadout use to pick
        /// a primary.
        /// </summary>
        private static readonly WeaponClass[] PrimaryWeaponClasses =
        {
            WeaponClass.Rifle,
            WeaponClass.Sniper,
            WeaponClass.SubMachine,
            WeaponClass.Shotgun,
            WeaponClass.LightMachine,
            WeaponClass.Launcher,
        };

        /// <summary>
        /// Central equip step. Out-of-range slots and an already visible current weapon return
        /// early. The old weapon's aim, grenade throw state, spray listener, Invokes and coroutines
        /// are dropped and every slot is hidden; then the target becomes current and active, and
        /// its skin, loadout and remote avatar are updated.
        /// </summary>
        public void EquipWeapon(int WeaponSlot)
        {
            if (VerboseEquipLogs)
                Debug.Log($"[EquipWeapon] WeaponSlot={WeaponSlot}, InventoryCount={PlayerInventory.Count}");
            
            NetworkView netView = GetComponent<NetworkView>();
            BindLocalPlayerInstanceIfMine();
            if (WeaponSlot < 0 || WeaponSlot >= PlayerInventory.Count)
            {
                if (VerboseEquipLogs)
                    Debug.LogError("WeaponSlot is out of range: " + WeaponSlot);
                return;
            }

            GameObject targetWeaponObj = PlayerInventory[WeaponSlot];
            if (CurrentWeapon == targetWeaponObj
                && targetWeaponObj != null
                && targetWeaponObj.activeSelf)
            {
                return;
            }

            // ✅ КРИТИЧНО: ОТМЕНЯЕМ перезарядку СТАРОГО оружия НАЗАД при смене!
            // Иначе при смене оружия во время перезарядки будет задержка!
            if (CurrentWeapon != null)
            {
                PlayerWeapon oldPW = CurrentWeapon.GetComponent<PlayerWeapon>();
                if (oldPW != null)
                {
                    // Aim reset touches local input state, so only the owning client runs it.
                    if (netView != null && netView.isMine)
                        oldPW.ResetAimStateForWeaponSwitch();
                    oldPW.isCurrentlyEquipped = false;
                    if (GrenadeUtil.IsGrenadeWeapon(oldPW))
                        oldPW.ResetGrenadeThrowState();
                    oldPW.UnregisterSprayRecoveryListener();
                    oldPW.CancelInvoke();  // Отменяем все задержанные действия (reload after X sec)
                    oldPW.StopAllCoroutines();
                    
                    if (VerboseEquipLogs)
                        Debug.Log($"[EquipWeapon] Cancelled reload/operations for {CurrentWeapon.name}");
                }
            }

            // The aim toggle is reset for the owning client so a toggled aim does not carry over
            // to the new weapon.
            if (PlayerInputManager.instance != null && netView != null && netView.isMine)
                PlayerInputManager.instance.ResetAimToggle();

            // Деактивируем все (уничтоженные слоты удаляются из инвентаря)
            DisableAllWeapons();

            // DisableAllWeapons can delete null entries, so the target captured before the call
            // is used and its index is looked up again.
            CurrentWeaponInt = PlayerInventory.IndexOf(targetWeaponObj);
            CurrentWeapon = targetWeaponObj;

            PlayerWeapon newPW = CurrentWeapon.GetComponent<PlayerWeapon>();
            if (newPW != null)
            {
                if (GrenadeUtil.IsGrenadeWeapon(newPW))
                    _lastGrenadeWeaponId = newPW.WeaponID;
                newPW.isCurrentlyEquipped = true;
                if (GrenadeUtil.IsGrenadeWeapon(newPW))
                    newPW.ResetGrenadeThrowState();
                // The spray-recovery listener moves to the new weapon, matching the unregister on
                // the old one.
                newPW.RegisterSprayRecoveryListener();
                // Grenades are not remembered here; every other weapon is.
                RememberFirearmWeapon(newPW);
            }

            CurrentWeapon.SetActive(true);
            // The weapon's camera is enabled, and its bloom component, if present, is pointed at
            // the new weapon.
            if (newPW != null && newPW.WeaponCamera != null)
            {
                newPW.WeaponCamera.enabled = true;
                newPW.WeaponCamera.GetComponent<WeaponOnlyBloom>()?.SetWeapon(newPW);
            }
            if (MouseLook.instance != null)
            {
                MouseLook.instance.ResetSprayOffset();
            }

            // ✅ КРИТИЧНО: Сбрасываем состояние в начальное
            ResetWeaponState();

            // ResetWeaponState zeroed this transform just before; the new weapon's WeaponOffset is
            // applied here.
            if (WeaponOffsetTransform != null)
            {
                WeaponOffsetTransform.localPosition = CurrentWeapon.GetComponent<PlayerWeapon>().WeaponOffset;
            }

            // Установка состояния
            CurrentWeapon.GetComponent<PlayerWeapon>().Bursting = false;

            // Проигрываем звук смены оружия
            AudioClip equipSound = CurrentWeapon.GetComponent<PlayerWeapon>().WeaponDrawSound;
            // Bot owners never play the draw sound locally.
            if (equipSound != null && !IsBotWeaponOwner())
                PlayerWeapon.PlayFirstPersonWeaponSfx(equipSound, false, transform);


            // ✅ КРИТИЧНО: Применяем скин (от сервера, локально или Inventory).
            PlayerWeapon pw = CurrentWeapon.GetComponent<PlayerWeapon>();
            int weaponID = pw.WeaponID;
            bool haveSkin = false;
            int skinID = pw.CurrentWeaponSkinID;
            Skin skin = null;
            bool hasServerSkin = pw.HasAuthoritativeSkinState;

            // A recorded skin id that the Inventory knows is kept. An unknown id is dropped on the
            // local path and replaced by Inventory.GetSkin for this weapon, or by -1. With a
            // server-authoritative skin, an unknown id is kept with haveSkin false, so it is sent
            // to others but not applied locally. Without an Inventory, the recorded id passes
            // through unchanged.
            if (Inventory.instance != null)
            {
                if (skinID >= 0)
                {
                    skin = Inventory.instance.GetSkinById(skinID);
                    haveSkin = skin != null;
                    if (!haveSkin && !hasServerSkin)
                        skinID = -1;
                }

                if (!haveSkin && !hasServerSkin)
                {
                    skin = Inventory.instance.GetSkin(weaponID, out haveSkin);
                    skinID = haveSkin && skin != null ? skin.id : -1;
                }
            }

            if (VerboseEquipLogs)
                Debug.Log($"[EquipWeapon] Weapon ID={weaponID}, name={pw.WeaponName}, haveSkin={haveSkin}, skinID={skinID}");

            // ✅ Сохраняем скин в PlayerWeapon (с валидацией!)
            pw.CurrentWeaponSkinID = skinID;

            // The loadout is republished on every equip so the room properties follow the weapons
            // the player holds.
            PublishServerAuthoritativeLoadout();
            if (VerboseEquipLogs)
                Debug.Log($"[EquipWeapon] ✅ Set CurrentWeaponSkinID = {skinID} for {pw.WeaponName}");

            // Рассылаем на все клиенты (удалённый аватар). Без third-person префаба не шлём.
            if (ThirdPersonController != null && ThirdPersonController.ThirdPersonPhotonView != null && CanSyncThirdPersonWeapon(weaponID))
                ThirdPersonController.ThirdPersonPhotonView
                    .RPC("SetThirdPersonWeapon", NetworkTargets.AllBuffered, weaponID, haveSkin, skinID);

            // Применяем если найден
            if (haveSkin && skinID >= 0)
                ApplySkinToWeapon(CurrentWeapon, skinID);

            // Bomb-carrier and spawn-protection visuals are refreshed after the new weapon is
            // shown.
            BombCarrierVisual bombCarrierVisual = GetComponent<BombCarrierVisual>();
            bombCarrierVisual?.Refresh();

            PlayerStats stats = GetComponent<PlayerStats>();
            if (stats != null && stats.IsSpawnProtected)
                stats.RefreshSpawnProtectionVisual();
        }
        
        /// <summary>Сбрасывает позицию и состояние оружия</summary>
        private void ResetWeaponState()
        {
            // Сбрасываем позицию оружия в начальное состояние
            if (WeaponOffsetTransform != null)
            {
                WeaponOffsetTransform.localPosition = Vector3.zero;
            }
            
            // Сбрасываем флаги текущего оружия
            if (CurrentWeapon != null)
            {
                // Runs after CurrentWeapon has switched, so it clears Bursting and isReloading on
                // the new weapon, not the old one.
                var pw = CurrentWeapon.GetComponent<PlayerWeapon>();
                if (pw != null)
                {
                    pw.Bursting = false;
                    pw.isReloading = false;
                }
            }
        }

        // Удаление скина текущего оружия
        public void RemoveCurrentWeaponSkin()
        {
            // The Inventory entry is removed first. ApplySkinToWeapon with -1 then only records -1
            // and leaves the renderer materials as they are.
            if (CurrentWeapon != null)
            {
                var weaponID = CurrentWeapon.GetComponent<PlayerWeapon>().WeaponID;

                // Очищаем информацию о скине из инвентаря
                Inventory.instance.RemoveSkin(weaponID);

                // Сбрасываем на дефолтный скин
                ApplySkinToWeapon(CurrentWeapon, -1);
            }
        }

        // Применение скина к оружию
        public void ApplySkinToWeapon(GameObject weapon, int skinID)
        {
            // The skin id is recorded on the weapon before any lookup, so a failed lookup still
            // leaves that id. Only exactly -1 stops early; other negative ids go through
            // WeaponSkinVisual.Resolve. A skin is applied only when Resolve finds it with a
            // texture and GetSkinById returns it.
            if (weapon == null)
            {
                Debug.LogError("[ApplySkinToWeapon] ❌ Weapon is null!");
                return;
            }
            
            PlayerWeapon pw = weapon.GetComponent<PlayerWeapon>();
            if (pw != null)
            {
                pw.CurrentWeaponSkinID = skinID;
            }

            if (skinID == -1)
                return;
            
            WeaponSkinVisual.Resolved visual = WeaponSkinVisual.Resolve(skinID);
            if (!visual.found || visual.texture == null)
            {
                Debug.LogWarning($"[ApplySkinToWeapon] ⚠️ Skin templateId={skinID} не найден или без текстуры (GetSkinById).");
                return;
            }
            
            // Резолвим по templateId.
            Skin resolvedSkin = Inventory.instance.GetSkinById(skinID);
            if (resolvedSkin == null)
                return;
            
            // A model-changing skin destroys the given object and instantiates a replacement under
            // WeaponHolder. The replacement is appended to the end of PlayerInventory and becomes
            // CurrentWeapon even when the given weapon was not current. Only WeaponID, the
            // definition, HasAuthoritativeSkinState and the skin id are carried over here.
            if (resolvedSkin.changeModel && resolvedSkin.customModelPrefab != null)
            {
                Destroy(weapon);
                
                GameObject newWeapon = Instantiate(resolvedSkin.customModelPrefab, WeaponHolder);
                // The new model starts at the holder's origin; the equip path then positions
                // WeaponOffsetTransform.
                newWeapon.transform.localPosition = Vector3.zero;
                newWeapon.transform.localRotation = Quaternion.identity;

                PlayerWeapon newPW = newWeapon.GetComponent<PlayerWeapon>();
                if (newPW != null)
                {
                    int weaponId = pw != null ? pw.WeaponID : -1;
                    GameManager gm = GameManager.instance;
                    Weapon weaponDef = (gm != null && gm.AllGameWeapons != null && weaponId >= 0 && weaponId < gm.AllGameWeapons.Length)
                        ? gm.AllGameWeapons[weaponId] : null;
                    newPW.InitializeWeaponMetadata(weaponId, weaponDef);
                    newPW.HasAuthoritativeSkinState = pw != null && pw.HasAuthoritativeSkinState;
                    newPW.CurrentWeaponSkinID = skinID;
                }

                CurrentWeapon = newWeapon;
                PlayerInventory.Add(newWeapon);
            }
            else
            {
                PlayerWeapon seed = weapon.GetComponent<PlayerWeapon>();
                // The weapon's SkinnedMeshRenderers list is used when it is filled; otherwise
                // every MeshRenderer below the weapon is skinned. Each renderer is tried
                // separately, so one failure is logged without stopping the rest.
                if (seed != null && seed.SkinnedMeshRenderers != null && seed.SkinnedMeshRenderers.Length > 0)
                {
                    foreach (var renderer in seed.SkinnedMeshRenderers)
                    {
                        if (renderer != null)
                        {
                            try
                            {
                                SkinPbrUtility.ApplyToRenderer(renderer, resolvedSkin);
                            }
                            catch (Exception ex)
                            {
                                Debug.LogError($"[ApplySkinToWeapon] ❌ Error applying texture to {renderer.gameObject.name}: {ex.Message}");
                            }
                        }
                        else
                        {
                            Debug.LogWarning($"[ApplySkinToWeapon] ⚠️ SkinnedMeshRenderer in array is null!");
                        }
                    }
                }
                else
                {
                    // Fallback для оружия без явного списка рендереров: все MeshRenderer в иерархии.
                    MeshRenderer[] re = weapon.GetComponentsInChildren<MeshRenderer>();
                    foreach (var mesh in re)
                    {
                        // Reading .material makes Unity create an instance of the material for
                        // that renderer.
                        if (mesh != null && mesh.material != null)
                        {
                            try
                            {
                                SkinPbrUtility.ApplyToRenderer(mesh, resolvedSkin);
                            }
                            catch (Exception ex)
                            {
                                Debug.LogError($"[ApplySkinToWeapon] ❌ Error applying texture to {mesh.gameObject.name}: {ex.Message}");
                            }
                        }
                    }
                }

                // The world model gets the same skin as the first-person renderers.
                if (seed != null && seed.WorldModel != null)
                {
                    MeshRenderer[] worldModel = seed.WorldModel.GetComponentsInChildren<MeshRenderer>();
                    foreach (var r in worldModel)
                    {
                        if (r != null && r.material != null)
                        {
                            try
                            {
                                SkinPbrUtility.ApplyToRenderer(r, resolvedSkin);
                            }
                            catch (Exception ex)
                            {
                                Debug.LogError($"[ApplySkinToWeapon] ❌ Error applying texture to world model {r.gameObject.name}: {ex.Message}");
                            }
                        }
                    }
                }
            }
        }
    }

}

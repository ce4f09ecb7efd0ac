using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;

namespace TallaFen.TS.Player
{
    /// <summary>
    /// The body others see: third-person model and animator, the weapon in its hands, the weapon
    /// inventory synced from the server, corpse and spawn-protection looks, and the third-person
    /// RPCs (weapon, fire, reload, inspect, bomb plant, grenade throw, bullet holes, admin skin).
    /// </summary>
    public class PlayerThirdPersonController : MonoBehaviour
    {
        /// <summary>While set, equipping a third-person weapon plays no draw animation (bulk respawns, late join).</summary>
        public static bool SuppressDrawAnimation;

        public NetworkView ThirdPersonPhotonView;
        public Animator PlayerThirdPersonAnimator;
        public Transform ThirdPersonWeaponHolder;
        public Transform BombBackAttachPoint;
        public Transform PlayerCamera;
        public GameObject ThirdPersonWorldWeapon;

        public int EquippedThirdPersonWeaponId = -1;
        public int EquippedThirdPersonWeaponSkinId = -1;

        public bool HasSyncedInventory;
        public bool HasSyncedWeaponAmmo;
        public bool SyncedInventoryReserveInfinite;
        public int SyncedInventoryCount;
        public int[] SyncedInventoryWeaponIds = new int[0];
        public int[] SyncedInventoryAmmo = new int[0];
        public int[] SyncedInventoryClips = new int[0];
        public int[] SyncedInventorySkinIds = new int[0];
        public int SyncedAmmoInClip;
        public int SyncedClips;
        public float SyncedPitchAngle;
        public bool SyncedGrounded = true;
        public bool SyncedJumping;
        public bool SyncedCrouching;

        /// <summary>
        /// -1 means the action has not happened yet; otherwise it holds Time.unscaledTime of the
        /// last one, which ignores time scale.
        /// </summary>
        public float LastThirdPersonFireUnscaledTime = -1f;
        public float LastThirdPersonReloadUnscaledTime = -1f;
        public float LastThirdPersonInspectUnscaledTime = -1f;
        public float LastThirdPersonBombPlantUnscaledTime = -1f;
        public float LastThirdPersonBombPlantCancelUnscaledTime = -1f;
        public float LastThirdPersonGrenadeThrowUnscaledTime = -1f;
        public string LastThirdPersonGrenadeThrowAnim;

        public bool WeaponIKEnabled = true;
        public float SpawnProtectionAlpha = 1f;

        void Awake()
        {
            // The view comes from parents, the animator from children (inactive ones too), and the
            // holder falls back to this transform, so fields left empty in the prefab still work.
            if (ThirdPersonPhotonView == null) ThirdPersonPhotonView = GetComponentInParent<NetworkView>();
            if (PlayerThirdPersonAnimator == null) PlayerThirdPersonAnimator = GetComponentInChildren<Animator>(true);
            if (ThirdPersonWeaponHolder == null) ThirdPersonWeaponHolder = transform;
        }

        /// <summary>The model's own renderers and colliders (the held weapon and hitboxes excluded where asked).</summary>
        IEnumerable<Renderer> ModelRenderers()
        {
            // The held weapon's renderers are left out, so hiding the body or fading it for spawn
            // protection leaves the weapon as it is.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (ThirdPersonWorldWeapon == null || !r.transform.IsChildOf(ThirdPersonWorldWeapon.transform))
                    yield return r;
            }
        }

        public void ShowPlayerModel(bool show)
        {
            foreach (Renderer r in ModelRenderers())
                r.enabled = show;
        }

        public void EnableWeaponIK(bool enable) => WeaponIKEnabled = enable;

        /// <summary>A spectated player is seen through its first-person mirror, so its body is hidden.</summary>
        public void SetSpectatorObservationMode(bool observed) => ShowPlayerModel(!observed);

        public void ShowCorpse()
        {
            SetAnimBool("Dead", true);
            SetPlayerModelColliders(false);
            ShowPlayerModel(true);
        }

        public void ForceRemoveCorpseVisual()
        {
            // Unlike ShowCorpse, this hides the body and also turns off the held weapon;
            // RestoreLiveBodyAfterRespawn turns it back on.
            ShowPlayerModel(false);
            SetPlayerModelColliders(false);
            if (ThirdPersonWorldWeapon != null)
                ThirdPersonWorldWeapon.SetActive(false);
        }

        public void RestoreLiveBodyAfterRespawn()
        {
            SetAnimBool("Dead", false);
            SetPlayerModelColliders(true);
            NetworkView view = ThirdPersonPhotonView;
            PlayerStats stats = GetComponentInParent<PlayerStats>();
            // The local human sees its own body only through the first-person view.
            ShowPlayerModel(view == null || !view.isMine || stats != null && (stats.IsClientBot || stats.IsServerControlledBot));
            if (ThirdPersonWorldWeapon != null)
                ThirdPersonWorldWeapon.SetActive(true);
        }

        public void SetPlayerModelColliders(bool enable)
        {
            // The CharacterController is left on so the body still moves and collides with the
            // world. Hitboxes and any weapon colliders are toggled with the rest.
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (!(c is CharacterController))
                    c.enabled = enable;
            }
        }

        public void EnsureCombatHitboxesEnabled()
        {
            // Only colliders sitting on PlayerBodyPartMultiplier objects are enabled; other
            // colliders keep their state.
            foreach (PlayerBodyPartMultiplier part in GetComponentsInChildren<PlayerBodyPartMultiplier>(true))
            {
                Collider c = part.GetComponent<Collider>();
                if (c != null)
                    c.enabled = true;
            }
        }

        public void SetSpawnProtectionAlpha(float alpha)
        {
            // The alpha is kept in 0..1; SpawnProtectionAlpha stores the clamped value.
            SpawnProtectionAlpha = Mathf.Clamp01(alpha);
            foreach (Renderer r in ModelRenderers())
            {
                // Renderer.material gives each renderer its own material instance, so the fade
                // does not change the shared asset. Renderers without a material are skipped.
                Material m = r.material;
                if (m == null)
                    continue;
                Color c = m.color;
                c.a = SpawnProtectionAlpha;
                m.color = c;
            }
        }

        /// <summary>Puts the admin skin texture on the model's skinned meshes; returns how many it replaced.</summary>
        public int ApplyAdminSkinTexture(Texture2D texture)
        {
            if (texture == null)
                return 0;
            int replaced = 0;
            foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.material == null)
                    continue;
                r.material.mainTexture = texture;
                replaced++;
            }
            return replaced;
        }

        public void FinishReload() => SetAnimBool("Reloading", false);

        [NetworkRpc]
        public void ThirdPersonReload()
        {
            LastThirdPersonReloadUnscaledTime = Time.unscaledTime;
            SetAnimTrigger("Reload");
            SetAnimBool("Reloading", true);
        }

        public void ThirdPersonBotFireWeapon(int weaponId)
        {
            // A negative id keeps the current weapon. A different id is equipped on this client
            // only, without a skin.
            if (weaponId >= 0 && weaponId != EquippedThirdPersonWeaponId)
                ApplyThirdPersonWeapon(weaponId, false, -1);
            PlayFireVisuals(transform.forward);
        }

        /// <summary>A remote shot: animation, muzzle flash, tracer and the weapon's sound at the muzzle.</summary>
        [NetworkRpc]
        public void ThirdPersonFireWeapon(Vector3 aimDirection) => PlayFireVisuals(aimDirection);

        void PlayFireVisuals(Vector3 aimDirection)
        {
            LastThirdPersonFireUnscaledTime = Time.unscaledTime;
            SetAnimTrigger("Fire");
            ThirdPersonWeapon tw = ThirdPersonWorldWeapon != null ? ThirdPersonWorldWeapon.GetComponent<ThirdPersonWeapon>() : null;
            if (tw == null)
                return;
            tw.PlayManagedMuzzleFlash();
            // The tracer reaches 100 units and ~0 takes in every layer.
            tw.PlayBulletTracer(100f, ~0, aimDirection);
            // The fire sound comes from the weapon's first-person prefab; with no prefab or sound,
            // the shot plays silent.
            PlayerWeapon def = FirstPersonDefinition(EquippedThirdPersonWeaponId);
            if (def != null && def.FireSound != null)
                PlayerWeapon.PlayDisposableWorldOneShot(def.FireSound, 1f, tw.GetSoundWorldPosition(), 2f, 80f);
        }

        static PlayerWeapon FirstPersonDefinition(int weaponId)
        {
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
            // Ids that are negative or past the end of AllGameWeapons give null instead of
            // throwing.
            Weapon def = weapons != null && weaponId >= 0 && weaponId < weapons.Length ? weapons[weaponId] : null;
            return def != null && def.FirstPersonPrefab != null ? def.FirstPersonPrefab.GetComponent<PlayerWeapon>() : null;
        }

        [NetworkRpc]
        public void ThirdPersonThrowGrenade(string animation)
        {
            LastThirdPersonGrenadeThrowUnscaledTime = Time.unscaledTime;
            LastThirdPersonGrenadeThrowAnim = animation;
            // A null or empty name falls back to the "Throw" trigger, while the raw value is still
            // recorded.
            SetAnimTrigger(string.IsNullOrEmpty(animation) ? "Throw" : animation);
        }

        [NetworkRpc]
        public void ThirdPersonInspectWeapon()
        {
            LastThirdPersonInspectUnscaledTime = Time.unscaledTime;
            SetAnimTrigger("Inspect");
        }

        [NetworkRpc]
        public void ThirdPersonBombPlant()
        {
            LastThirdPersonBombPlantUnscaledTime = Time.unscaledTime;
            SetAnimBool("Planting", true);
        }

        [NetworkRpc]
        public void ThirdPersonBombPlantCancel()
        {
            LastThirdPersonBombPlantCancelUnscaledTime = Time.unscaledTime;
            SetAnimBool("Planting", false);
        }

        [NetworkRpc]
        public void RPC_BulletHole(int impactIndex, float x, float y, float z, float nx, float ny, float nz) =>
            BulletHoleManager.SpawnFromRpcIndex(impactIndex, new Vector3(x, y, z), new Vector3(nx, ny, nz));

        [NetworkRpc]
        public void RPC_KnifeImpact(int impactIndex, float x, float y, float z, float nx, float ny, float nz) =>
            BulletHoleManager.SpawnParticlesOnlyFromRpcIndex(impactIndex, new Vector3(x, y, z), new Vector3(nx, ny, nz));

        /// <summary>Applies the admin skin of this player on every client (the spawn sends it buffered).</summary>
        [NetworkRpc]
        public void RPC_ApplyAdminSkin(string team, int userId, int modelIndex)
        {
            if (GameManager.instance != null)
                GameManager.instance.RPC_ApplyAdminSkin(team, userId, modelIndex);
        }

        /// <summary>Equips the weapon on the body here and, unless told not to, on every other client (buffered).</summary>
        public void SetThirdPersonWeapon(int weaponId, bool haveSkin = false, int skinId = -1, bool sendNetwork = true)
        {
            // AllBuffered also runs on the sender, so this client equips through the RPC. Late
            // joiners get the last buffered call. The else branch equips here only.
            if (sendNetwork && ThirdPersonPhotonView != null)
                ThirdPersonPhotonView.RPC("SetThirdPersonWeapon", NetworkTargets.AllBuffered, weaponId, haveSkin, skinId);
            else
                ApplyThirdPersonWeapon(weaponId, haveSkin, skinId);
        }

        [NetworkRpc]
        public void SetThirdPersonWeapon(int weaponId, bool haveSkin, int skinId) => ApplyThirdPersonWeapon(weaponId, haveSkin, skinId);

        /// <summary>
        /// Order matters: the old weapon is destroyed and its reference cleared before anything new
        /// is made. The id and skin are recorded even when the id has no definition or prefab,
        /// which leaves the hands empty while EquippedThirdPersonWeaponId still names that id.
        /// </summary>
        void ApplyThirdPersonWeapon(int weaponId, bool haveSkin, int skinId)
        {
            Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
            Weapon def = weapons != null && weaponId >= 0 && weaponId < weapons.Length ? weapons[weaponId] : null;
            if (ThirdPersonWorldWeapon != null)
                Destroy(ThirdPersonWorldWeapon);
            ThirdPersonWorldWeapon = null;
            EquippedThirdPersonWeaponId = weaponId;
            EquippedThirdPersonWeaponSkinId = haveSkin ? skinId : -1;
            if (def != null && def.ThirdPersonPrefab != null && ThirdPersonWeaponHolder != null)
            {
                ThirdPersonWorldWeapon = Instantiate(def.ThirdPersonPrefab, ThirdPersonWeaponHolder);
                ThirdPersonWorldWeapon.name = def.ThirdPersonPrefab.name;
                ThirdPersonWorldWeapon.SetActive(true);
                if (haveSkin && skinId >= 0)
                {
                    WeaponSkinVisual.Resolved skin = WeaponSkinVisual.Resolve(skinId);
                    if (skin.found && skin.skin != null)
                        WeaponSkinVisual.ApplySkin(ThirdPersonWorldWeapon, skin.skin);
                }
                ThirdPersonWeapon tw = ThirdPersonWorldWeapon.GetComponent<ThirdPersonWeapon>();
                SetAnimInteger("WeaponType", tw != null ? tw.WeaponHoldType : 0);
            }
            if (!SuppressDrawAnimation)
                SetAnimTrigger("Draw");
            // Every inventory slot holding this weapon takes the equipped skin. SyncedAmmoInClip
            // and SyncedClips come from the last matching slot and keep their old values when no
            // slot matches.
            for (int i = 0; i < SyncedInventoryCount; i++)
            {
                if (SyncedInventoryWeaponIds[i] != weaponId)
                    continue;
                SyncedInventorySkinIds[i] = EquippedThirdPersonWeaponSkinId;
                SyncedAmmoInClip = SyncedInventoryAmmo[i];
                SyncedClips = SyncedInventoryClips[i];
            }
        }

        public void ApplyServerBotLocomotion(Vector3 velocity, bool grounded, Quaternion rotation, bool crouching) =>
            ApplyServerBotLocomotion(velocity, grounded, rotation, crouching, transform.position);

        /// <summary>Drives the body's animator from the server's movement of a bot or remote player.</summary>
        public void ApplyServerBotLocomotion(Vector3 velocity, bool grounded, Quaternion rotation, bool crouching, Vector3 position)
        {
            // Only an upward speed above 0.1 while airborne counts as a jump, so a falling or
            // barely rising body is not shown jumping.
            SyncedJumping = !grounded && velocity.y > 0.1f;
            SyncedGrounded = grounded;
            SyncedCrouching = crouching;
            // Horizontal velocity is turned into the body's own frame. For a body yawed 90°
            // (facing +X) moving (1, 0, 0), local is (0, 0, 1): Vertical 1, Horizontal 0, Speed 1.
            // Vertical velocity never counts toward Speed.
            Vector3 local = Quaternion.Inverse(rotation) * new Vector3(velocity.x, 0f, velocity.z);
            SetAnimFloat("Horizontal", local.x);
            SetAnimFloat("Vertical", local.z);
            SetAnimFloat("Speed", local.magnitude);
            SetAnimBool("Grounded", grounded);
            SetAnimBool("Crouched", crouching);
        }

        /// <summary>The server's list of this player's weapons with ammo in clip, spare clips and reload state.</summary>
        public void ApplyServerWeaponInventorySnapshot(int[] ids, int[] ammo, int[] stash, int[] reload, int count, bool infiniteReserve)
        {
            // The count never exceeds ids.Length and a null ids gives 0, so a short or missing
            // list yields empty arrays rather than an index error. Missing ammo or clip entries
            // read as 0.
            count = Mathf.Clamp(count, 0, ids != null ? ids.Length : 0);
            SyncedInventoryWeaponIds = new int[count];
            SyncedInventoryAmmo = new int[count];
            SyncedInventoryClips = new int[count];
            SyncedInventorySkinIds = new int[count];
            for (int i = 0; i < count; i++)
            {
                SyncedInventoryWeaponIds[i] = ids[i];
                SyncedInventoryAmmo[i] = ammo != null && i < ammo.Length ? ammo[i] : 0;
                SyncedInventoryClips[i] = stash != null && i < stash.Length ? stash[i] : 0;
                // Only the equipped weapon keeps a skin id; every other slot is reset to -1, since
                // the snapshot carries no skins.
                SyncedInventorySkinIds[i] = ids[i] == EquippedThirdPersonWeaponId ? EquippedThirdPersonWeaponSkinId : -1;
                if (ids[i] != EquippedThirdPersonWeaponId)
                    continue;
                SyncedAmmoInClip = SyncedInventoryAmmo[i];
                SyncedClips = SyncedInventoryClips[i];
                // Any reload entry of 0 or more on the equipped weapon starts the reload animation
                // again, even when one is already playing.
                if (reload != null && i < reload.Length && reload[i] >= 0)
                    ThirdPersonReload();
            }
            // The flags are set only after the arrays are filled, so readers never see
            // HasSyncedInventory with a stale count.
            SyncedInventoryCount = count;
            SyncedInventoryReserveInfinite = infiniteReserve;
            HasSyncedInventory = true;
            HasSyncedWeaponAmmo = true;
        }

        public bool TryGetEspSkeletonBones(out Transform head, out Transform neck, out Transform chest, out Transform hips,
            out Transform leftUpperArm, out Transform rightUpperArm, out Transform leftHand, out Transform rightHand,
            out Transform leftUpperLeg, out Transform rightUpperLeg, out Transform leftFoot, out Transform rightFoot)
        {
            Animator a = PlayerThirdPersonAnimator;
            Transform Bone(HumanBodyBones b) => a != null ? a.GetBoneTransform(b) : null;
            head = Bone(HumanBodyBones.Head);
            neck = Bone(HumanBodyBones.Neck);
            chest = Bone(HumanBodyBones.Chest);
            hips = Bone(HumanBodyBones.Hips);
            leftUpperArm = Bone(HumanBodyBones.LeftUpperArm);
            rightUpperArm = Bone(HumanBodyBones.RightUpperArm);
            leftHand = Bone(HumanBodyBones.LeftHand);
            rightHand = Bone(HumanBodyBones.RightHand);
            leftUpperLeg = Bone(HumanBodyBones.LeftUpperLeg);
            rightUpperLeg = Bone(HumanBodyBones.RightUpperLeg);
            leftFoot = Bone(HumanBodyBones.LeftFoot);
            rightFoot = Bone(HumanBodyBones.RightFoot);
            return hips != null && head != null;
        }

        /// <summary>Live players walk through corpses.</summary>
        public static void ConfigureLivePlayerCollisions()
        {
            int player = LayerMask.NameToLayer("Player");
            int dead = LayerMask.NameToLayer("DeadBody");
            if (player >= 0 && dead >= 0)
            {
                // This is a global physics setting: corpses ignore live players and each other. It
                // does nothing if either layer does not exist.
                Physics.IgnoreLayerCollision(player, dead, true);
                Physics.IgnoreLayerCollision(dead, dead, true);
            }
        }

        /// <summary>A thrown grenade flies through players' movement capsules.</summary>
        public static void IgnoreGrenadeCollisions(GameObject grenadeRoot)
        {
            if (grenadeRoot == null)
                return;
            Collider[] grenade = grenadeRoot.GetComponentsInChildren<Collider>(true);
            // This covers only the players present at the call; a player spawned later still
            // collides with the grenade.
            foreach (PlayerStats ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            {
                CharacterController cc = ps != null ? ps.GetComponent<CharacterController>() : null;
                if (cc == null)
                    continue;
                foreach (Collider c in grenade)
                    Physics.IgnoreCollision(c, cc, true);
            }
        }

        /// <summary>A server bot's capsule ignores another player's (all players when a is null).</summary>
        public static void IgnoreServerBotCollisions(GameObject a, GameObject b)
        {
            CharacterController bot = b != null ? b.GetComponent<CharacterController>() : null;
            if (bot == null)
                return;
            foreach (PlayerStats ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            {
                // The bot never pairs with itself. A non-null a limits the pairing to that one
                // player.
                if (ps == null || ps.gameObject == b || a != null && ps.gameObject != a)
                    continue;
                CharacterController other = ps.GetComponent<CharacterController>();
                if (other != null)
                    Physics.IgnoreCollision(bot, other, true);
            }
        }

        void SetAnimTrigger(string name)
        {
            // Triggers are skipped, not queued, while the animator is inactive or disabled. The
            // bool, float and int setters below write even then.
            if (PlayerThirdPersonAnimator != null && PlayerThirdPersonAnimator.isActiveAndEnabled)
                PlayerThirdPersonAnimator.SetTrigger(name);
        }

        void SetAnimBool(string name, bool value)
        {
            if (PlayerThirdPersonAnimator != null)
                PlayerThirdPersonAnimator.SetBool(name, value);
        }

        void SetAnimFloat(string name, float value)
        {
            if (PlayerThirdPersonAnimator != null)
                PlayerThirdPersonAnimator.SetFloat(name, value);
        }

        void SetAnimInteger(string name, int value)
        {
            if (PlayerThirdPersonAnimator != null)
                PlayerThirdPersonAnimator.SetInteger(name, value);
        }
    }
}

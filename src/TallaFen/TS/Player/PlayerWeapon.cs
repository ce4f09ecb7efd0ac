using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;

namespace TallaFen.TS.Player
{
    /// <summary>
    /// A first-person weapon: fire at its fire rate with spread and recoil, ammo in clip and spare
    /// clips, reload, knife, grenade throw, skin and its animations and sounds. Hits are resolved
    /// here (physics raycast, ApplyPlayerDamage) or, in a server-authoritative room, sent to the
    /// server as fire intents.
    /// </summary>
    public class PlayerWeapon : MonoBehaviour
    {
        public enum WeaponType
        {
            NoWeapon,
            semi,
            burst,
            auto,
            launcher
        }

        public int WeaponID;
        public string WeaponName;
        public WeaponClass WeaponType1;
        public WeaponType CurrentMode = WeaponType.auto;

        public int Damage = 25;
        public int pelletsPerShot = 1;
        public float WeaponRange = 100f;
        public float FirstModeFireRate = 0.1f;
        public float SecondModeFireRate = 0.3f;
        public float RecoilModifier = 1f;
        public float baseInaccuracyhip = 2f;
        public float ReloadTime = 2f;
        public Vector3 RecoilKickback;
        public Vector3 RecoilRotation = new Vector3(1f, 0f, 0f);
        public Vector3 WeaponOffset;

        public int ClipSize = 30;
        public int Ammoleft = 30;
        public int Clips = 3;
        public int CurrentWeaponSkinID = -1;
        public bool HasAuthoritativeSkinState;
        public bool isReloading;
        public bool isCurrentlyEquipped;
        public bool Bursting;
        public bool canAim = true;
        public bool BotCanReload = true;

        public PlayerMovementController PlayerMovementController;
        public MeshRenderer[] SkinnedMeshRenderers;
        public GameObject WorldModel;
        public Animator WeaponAnimatorNew;
        public Animator WeaponCharacterAnimatorNew;
        public Camera WeaponCamera;
        public Transform Weaponbarrel;
        public ParticleSystem WeaponShellEject;
        public AudioClip WeaponDrawSound;
        public AudioClip FireSound;
        public AudioClip ReloadSound;
        public string FireTrigger = "Fire";
        public string ReloadTrigger = "Reload";
        public string InspectTrigger = "Inspect";
        public string WeaponLayerName = "Weapon";

        static AudioSource[] _firePool;
        static int _firePoolIndex;

        float _nextFireTime;
        int _fireSeq;
        int _refusedSeq;
        readonly List<JObject> _lastShot = new List<JObject>();
        int _burstLeft;
        bool _firePressedLastFrame;
        float _grenadeHoldStart = -1f;
        float _drawEndTime;
        float _spray;
        bool _sprayRecovery;
        bool _madSantaStats;
        bool _spectatorMirror;

        bool IsMelee => WeaponType1 == WeaponClass.Knife || WeaponType1 == WeaponClass.Melee;
        bool IsGrenade => GrenadeUtil.IsGrenadeWeapon(this);
        PlayerStats Stats => PlayerMovementController != null ? PlayerMovementController.PlayerStatistics : null;
        bool IsBotWeapon => Stats != null && (Stats.IsClientBot || Stats.IsServerControlledBot);
        /// <summary>
        /// Needs an owned network view, so a weapon without one never reads input.
        /// </summary>
        bool IsLocalHumanWeapon => !_spectatorMirror && !IsBotWeapon && PlayerMovementController != null
            && PlayerMovementController.PlayerPhotonView != null && PlayerMovementController.PlayerPhotonView.isMine;
        /// <summary>
        /// Spare clips are used up only in bomb game modes. They are never used up for Mad Santa or
        /// when there is no GameManager.
        /// </summary>
        bool InfiniteReserve => _madSantaStats || GameManager.instance == null || !GameManager.instance.IsBombGameMode();

        void Awake()
        {
            if (PlayerMovementController == null)
                PlayerMovementController = GetComponentInParent<PlayerMovementController>();
        }

        void OnEnable()
        {
            float draw = AnimatorClipUtil.GetClipLength(WeaponAnimatorNew, "Draw");
            // Falls back to 0.4 s when the animator has no Draw clip.
            _drawEndTime = Time.time + (draw > 0f ? draw : 0.4f);
            // A button held through the switch counts as a fresh press.
            _firePressedLastFrame = false;
        }

        void OnDisable()
        {
            // Switching away cancels a reload in progress.
            if (isReloading)
            {
                // Cancelling keeps the pending completion from refilling the clip while the weapon
                // is put away.
                CancelInvoke(nameof(CompleteReload));
                isReloading = false;
            }
        }

        void Update()
        {
            // Recovery starts 0.15 s after the next shot was allowed and falls by 8 per second, so
            // a full spray of 6 clears in 0.75 s. It runs before the equip check, so a registered
            // weapon recovers even when not equipped.
            if (_sprayRecovery && Time.time > _nextFireTime + 0.15f)
                _spray = Mathf.MoveTowards(_spray, 0f, Time.deltaTime * 8f);
            // Only the equipped weapon of the local human reads input; bots fire through
            // BotWeaponFire.
            if (!isCurrentlyEquipped || !IsLocalHumanWeapon)
                return;
            PlayerInputManager input = PlayerInputManager.instance;
            if (input == null || input.FreezePlayerControls || DevModMenu.IsMenuBlockingInput || Stats != null && !Stats.isAlive)
            {
                // Cleared so a button still held when controls return counts as a new press.
                _firePressedLastFrame = false;
                return;
            }
            if (PlayerInputManager.PcKeyDown(KeyCode.R))
                ReloadWeapon();

            // A press that the HUD took (its weapon and grenade icons block the look for the mouse, id -1) is not fire.
            bool held = !Application.isMobilePlatform && PlayerInputManager.PcMouseButton(0) && !MobileHudCameraLookBlocker.ShouldBlockLook(-1)
                || input.inputMobile != null && input.inputMobile.fire != null && input.inputMobile.fire.Pressed;
            // True only on the first frame of a hold, which semi, burst and the grenade wind-up
            // rely on.
            bool pressed = held && !_firePressedLastFrame;
            _firePressedLastFrame = held;
            // In bomb modes the bomb weapon takes no fire input here; R has already been handled.
            if (IsBombWeaponForPlantMode())
                return;

            if (IsGrenade)
            {
                // Hold to wind up, release to throw (a short tap lobs it close).
                if (pressed)
                    _grenadeHoldStart = Time.time;
                else if (!held && _grenadeHoldStart >= 0f)
                    ThrowFromView(Time.time - _grenadeHoldStart);
                return;
            }
            // The conditional binds last. Auto fires on every frame the button is held, and other
            // modes fire on a fresh press or while a burst is still running. Fire's rate gate
            // spaces the burst shots.
            if (CurrentMode == WeaponType.auto ? held : pressed || Bursting)
                WeaponFire();
        }

        /// <summary>One shot of the local player (semi/auto); a burst weapon fires three in a row.</summary>
        public void WeaponFire()
        {
            // A burst is three successful shots FirstModeFireRate apart, then a pause of
            // SecondModeFireRate.
            if (CurrentMode == WeaponType.burst && !Bursting)
            {
                Bursting = true;
                _burstLeft = 3;
            }
            if (!Fire(false))
                return;
            // Only successful shots count down, so a shot held back by the fire rate leaves the
            // burst running for the next frame.
            if (Bursting && --_burstLeft <= 0)
            {
                Bursting = false;
                // Replaces the interval Fire just set, so the pause after the third shot is
                // SecondModeFireRate.
                _nextFireTime = Time.time + SecondModeFireRate;
            }
        }

        public void BotWeaponFire() => Fire(true);

        bool Fire(bool bot)
        {
            // Only the active check is skipped for bots; the other conditions stop both humans and
            // bots. Grenades and the bomb never fire through here.
            if (!bot && !isActiveAndEnabled || isReloading || Time.time < _nextFireTime || IsGrenade || WeaponType1 == WeaponClass.Bomb)
                return false;
            if (Ammoleft <= 0 && !IsMelee)
            {
                // Running dry ends a burst.
                Bursting = false;
                if (!bot || BotCanReload)
                    ReloadWeapon();
                return false;
            }
            // The 0.02 s floor allows at most 50 shots a second, even with a zero or negative
            // rate.
            _nextFireTime = Time.time + Mathf.Max(0.02f, FirstModeFireRate);
            if (!IsMelee && !_madSantaStats)
                Ammoleft--;
            // One sequence number per trigger pull, shared by all its pellets. _lastShot is
            // cleared so a resend carries only this pull.
            _fireSeq++;
            _lastShot.Clear();

            Transform eye = PlayerMovementController != null && PlayerMovementController.PlayerCamera != null
                ? PlayerMovementController.PlayerCamera : transform;
            Vector3 origin = eye.position;
            // A null aim point reads as zero, so zero means there is no bot target and the
            // camera's forward is used.
            Vector3 aim = bot && PlayerMovementController != null && PlayerMovementController.BotAimWorldPoint.GetValueOrDefault() != Vector3.zero
                ? (PlayerMovementController.BotAimWorldPoint.Value - origin).normalized : eye.forward;
            bool aiming = !bot && canAim && PlayerInputManager.instance != null && PlayerInputManager.instance.Aim;
            // Spread is in degrees of random pitch and yaw, each within ±spread. Example:
            // baseInaccuracyhip 2 while aiming gives 0.7, plus the current spray.
            float spread = (IsMelee ? 0f : baseInaccuracyhip * (aiming ? 0.35f : 1f)) + _spray;
            // Only shotguns fire several pellets, and always at least one.
            int pellets = WeaponType1 == WeaponClass.Shotgun ? Mathf.Max(1, pelletsPerShot) : 1;
            // The other clients get the last pellet's direction for the third-person shot.
            Vector3 lastDir = aim;
            for (int i = 0; i < pellets; i++)
            {
                lastDir = Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * aim;
                FirePellet(origin, lastDir.normalized, i, bot);
            }
            if (!IsMelee)
                _spray = Mathf.Min(_spray + 0.25f * RecoilModifier, 6f);

            PlayNewAnimatorAnimation(FireTrigger);
            if (!IsMelee)
            {
                PlayManagedMuzzleFlash();
                if (WeaponShellEject != null)
                    WeaponShellEject.Play();
            }
            if (!bot && FireSound != null)
                WeaponFireAcoustics.PlayFirstPersonShot(FireSound, 1f, origin, eye);
            if (!bot && MouseLook.instance != null)
                MouseLook.instance.AddRecoil(RecoilRotation.x * RecoilModifier);
            if (!bot)
                FindAnyObjectByType<TrainingMode>()?.OnWeaponFired();
            NetworkView view = PlayerMovementController != null ? PlayerMovementController.PlayerPhotonView : null;
            if (view != null)
                view.RPC("ThirdPersonFireWeapon", NetworkTargets.Others, lastDir);
            return true;
        }

        void FirePellet(Vector3 origin, Vector3 direction, int pelletIndex, bool bot)
        {
            NetworkView view = PlayerMovementController != null ? PlayerMovementController.PlayerPhotonView : null;
            // Melee reach stays between 0.5 and 1.5 whatever WeaponRange says.
            float range = IsMelee ? Mathf.Clamp(WeaponRange, 0.5f, 1.5f) : WeaponRange;
            // Only the local human's shots go to the server; bot shots, and shots in rooms without
            // server authority, are traced here.
            if (!bot && view != null && MultiplayerNetwork.IsServerAuthoritativeTdmRoom)
            {
                // The server traces the shot, deals the damage and sends the impacts.
                JObject intent = new JObject
                {
                    ["type"] = "gn_player_fire",
                    ["viewId"] = view.viewID,
                    ["weaponId"] = WeaponID,
                    ["seq"] = _fireSeq,
                    ["pelletIndex"] = pelletIndex,
                    ["direction"] = new JArray(direction.x, direction.y, direction.z),
                    ["origin"] = new JArray(origin.x, origin.y, origin.z)
                };
                _lastShot.Add(intent);
                MultiplayerNetwork.SendServerMessage(intent);
                // The hit point is not known here, so the tracer runs to full range.
                DrawTracer(origin + direction * range);
                return;
            }

            Transform self = PlayerMovementController != null ? PlayerMovementController.transform : transform.root;
            RaycastHit[] hits = Physics.RaycastAll(origin, direction, range, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order; sorting makes the nearest collider the one
            // that stops the pellet.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // The shooter's own colliders are passed over. The first other collider ends the
                // pellet, whatever it is.
                if (hit.collider == null || hit.collider.transform.IsChildOf(self))
                    continue;
                DrawTracer(hit.point);
                PlayerStats victim = hit.collider.GetComponentInParent<PlayerStats>();
                if (victim != null)
                {
                    HitPlayer(victim, hit.collider, view);
                    if (view != null)
                        view.RPC("RPC_BulletHole", NetworkTargets.All, 3, hit.point.x, hit.point.y, hit.point.z, hit.normal.x, hit.normal.y, hit.normal.z);
                    return;
                }
                int impact = ImpactIndexOf(hit.collider);
                // A NoDecal surface (-1) still stops the pellet but leaves no mark.
                if (impact >= 0 && view != null)
                    view.RPC(IsMelee ? "RPC_KnifeImpact" : "RPC_BulletHole", NetworkTargets.All, impact,
                        hit.point.x, hit.point.y, hit.point.z, hit.normal.x, hit.normal.y, hit.normal.z);
                return;
            }
            DrawTracer(origin + direction * range);
        }

        void HitPlayer(PlayerStats victim, Collider part, NetworkView shooterView)
        {
            PlayerStats shooter = Stats;
            // No damage is dealt without both network views, so a shot with no shooter view never
            // hurts anyone.
            if (!victim.isAlive || victim.PlayerPhotonView == null || shooterView == null)
                return;
            // Friendly fire is off between teammates.
            if (shooter != null && victim.PlayerTeam != MultiplayerTeams.Team.none && victim.PlayerTeam == shooter.PlayerTeam)
                return;
            PlayerBodyPartMultiplier bodyPart = part.GetComponent<PlayerBodyPartMultiplier>();
            float multiplier = bodyPart != null ? bodyPart.DamageMultiplier : 1f;
            // Sent once per pellet that reaches a player, so a shotgun deals Damage for each
            // pellet that lands.
            victim.PlayerPhotonView.RPC("ApplyPlayerDamage", NetworkTargets.All, Damage, WeaponName ?? "", shooterView.ownerId, multiplier, false,
                WeaponID, IsMelee ? "knife" : "bullet", CurrentWeaponSkinID);
            shooter?.AddHit();
            if (IsLocalHumanWeapon && InGameUI.instance != null)
                InGameUI.instance.DoHitMarker(multiplier > 1.5f, false);
        }

        /// <summary>Surface index of the bullet-impact prefabs from the collider's tags: -1 for NoDecal.</summary>
        static int ImpactIndexOf(Collider collider)
        {
            // Walks from the hit collider up through its parents, and the nearest tagged object
            // decides. A chain with no listed tag falls back to 0, like Concrete.
            for (Transform t = collider.transform; t != null; t = t.parent)
            {
                switch (t.tag)
                {
                    case "NoDecal": return -1;
                    case "Wood": case "Tree": return 1;
                    case "Metal": case "Vehicle": return 2;
                    case "Sand": return 4;
                    case "Water": return 5;
                    case "Glass": return 6;
                    case "Concrete": return 0;
                }
            }
            return 0;
        }

        void DrawTracer(Vector3 to)
        {
            if (!IsMelee && BulletTracerFx.ShouldShowTracers())
                BulletTracerFx.Spawn(Weaponbarrel != null ? Weaponbarrel.position : transform.position, to, IsLocalHumanWeapon, WeaponType1 == WeaponClass.Pistol);
        }

        /// <summary>Refills the clip from a spare clip (spare clips count only in bomb modes) after the reload animation.</summary>
        public void ReloadWeapon()
        {
            // Skips a full clip, and an empty reserve unless the reserve is infinite.
            if (isReloading || IsMelee || IsGrenade || WeaponType1 == WeaponClass.Bomb || Ammoleft >= ClipSize || Clips <= 0 && !InfiniteReserve)
                return;
            float time = AnimatorClipUtil.GetReloadStateLength(WeaponAnimatorNew, ReloadTrigger, 0);
            // The animator's reload length wins; ReloadTime is used when it reports 0.01 s or
            // less.
            StartReloadVisual(time > 0.01f ? time : ReloadTime);
            NetworkView view = PlayerMovementController != null ? PlayerMovementController.PlayerPhotonView : null;
            // Without a network view the reload happens locally only.
            if (view == null)
                return;
            view.RPC("ThirdPersonReload", NetworkTargets.Others);
            if (!IsBotWeapon && MultiplayerNetwork.IsServerAuthoritativeTdmRoom)
                MultiplayerNetwork.SendServerMessage(new JObject { ["type"] = "gn_player_reload", ["viewId"] = view.viewID, ["weaponId"] = WeaponID });
        }

        void StartReloadVisual(float seconds)
        {
            isReloading = true;
            Bursting = false;
            PlayNewAnimatorAnimation(ReloadTrigger);
            if (ReloadSound != null && IsLocalHumanWeapon)
                PlayDisposable2DOneShot(ReloadSound, 1f, transform);
            // OnDisable and a server ammo reset cancel this pending completion.
            Invoke(nameof(CompleteReload), seconds);
        }

        void CompleteReload()
        {
            // A cleared flag means the reload was cancelled.
            if (!isReloading)
                return;
            isReloading = false;
            if (!InfiniteReserve)
                Clips = Mathf.Max(0, Clips - 1);
            // The clip is filled to ClipSize, and rounds left in it do not go back to the reserve.
            Ammoleft = ClipSize;
            _spray = 0f;
        }

        public bool IsBombWeaponForPlantMode()
        {
            GameManager gm = GameManager.instance;
            return gm != null && WeaponID == gm.BombWeaponID && gm.IsBombGameMode();
        }

        public bool IsDrawAnimationPlaying() => isActiveAndEnabled && Time.time < _drawEndTime;

        public bool TryPlayInspectAnimation()
        {
            if (isReloading || IsDrawAnimationPlaying() || WeaponAnimatorNew == null)
                return false;
            PlayNewAnimatorAnimation(InspectTrigger);
            return true;
        }

        void ThrowFromView(float holdSeconds)
        {
            // Cleared first so that one release throws exactly once.
            _grenadeHoldStart = -1f;
            Transform eye = PlayerMovementController != null ? PlayerMovementController.PlayerCamera : null;
            if (eye != null)
                Throw(GrenadeThrowPhysics.Compute(eye.position, eye.forward, PlayerMovementController.transform, holdSeconds, GrenadeUtil.GetKind(this)), holdSeconds);
        }

        /// <summary>A bot throws its held grenade so that it lands near the aim point.</summary>
        public bool TryBotThrowGrenade(float holdSeconds, Vector3 aimPoint)
        {
            Transform eye = PlayerMovementController != null ? PlayerMovementController.PlayerCamera ?? PlayerMovementController.transform : null;
            // Ammoleft is 0 after a throw, so a bot cannot throw the same grenade twice.
            if (!IsGrenade || eye == null || Ammoleft <= 0)
                return false;
            Throw(GrenadeThrowPhysics.ComputeTowardPoint(eye.position, aimPoint, PlayerMovementController.transform), holdSeconds);
            return true;
        }

        /// <summary>Spawns the grenade here (this client simulates it), tells the room and uses the grenade up.</summary>
        void Throw(GrenadeThrowPhysics.ThrowSetup setup, float holdSeconds)
        {
            NetworkView view = PlayerMovementController != null ? PlayerMovementController.PlayerPhotonView : null;
            int thrower = view != null ? view.ownerId : 0;
            GrenadeKind kind = GrenadeUtil.GetKind(this);
            // The same id names the local grenade and the server message, so the two can be
            // matched.
            int syncId = ThrownGrenade.AllocateSyncId();
            PlayerStats.SpawnWorldGrenade(WeaponID, kind, setup.position, setup.velocity, thrower, true, syncId, CurrentWeaponSkinID);
            // Velocity is sent per physics step. Example: (0, 5, 15) with fixedDeltaTime 0.02
            // becomes (0, 0.1, 0.3).
            Vector3 v = setup.velocity * Time.fixedDeltaTime;
            MultiplayerNetwork.SendServerMessage(new JObject
            {
                ["type"] = "gn_grenade_spawn",
                ["id"] = syncId,
                ["weaponId"] = WeaponID,
                ["kind"] = (int)kind,
                ["throwerPhotonId"] = thrower,
                ["skinTemplateId"] = CurrentWeaponSkinID,
                ["holdSeconds"] = holdSeconds,
                ["pitch"] = PlayerMovementController != null ? PlayerMovementController.GetLookPitchDegrees() : 0f,
                ["px"] = setup.position.x, ["py"] = setup.position.y, ["pz"] = setup.position.z,
                ["vx"] = v.x, ["vy"] = v.y, ["vz"] = v.z
            });
            string anim = setup.nearThrow ? "ThrowNear" : "Throw";
            PlayNewAnimatorAnimation(anim);
            view?.RPC("ThirdPersonThrowGrenade", NetworkTargets.Others, anim);
            // Empties the grenade so this weapon cannot throw again.
            Ammoleft = 0;
            PlayerWeaponManager manager = PlayerMovementController != null ? PlayerMovementController.GetComponent<PlayerWeaponManager>() : null;
            manager?.ConsumeGrenadeAfterThrow(WeaponID);
        }

        public void ResetGrenadeThrowState() => _grenadeHoldStart = -1f;

        public void ResetAimStateForWeaponSwitch()
        {
            Bursting = false;
            _firePressedLastFrame = false;
            if (IsLocalHumanWeapon && PlayerInputManager.instance != null)
                PlayerInputManager.instance.ResetAimToggle();
        }

        public void HideWorldModelForSpectator()
        {
            if (WorldModel != null)
                WorldModel.SetActive(false);
        }

        public void InitializeWeaponMetadata(int weaponId, Weapon definition)
        {
            WeaponID = weaponId;
            if (definition == null)
                return;
            WeaponName = definition.WeaponName;
            WeaponType1 = definition.WeaponType;
        }

        /// <summary>A copy of a watched player's weapon in the spectator's view: it shows, it never shoots.</summary>
        public void ConfigureForSpectatorMirror(PlayerMovementController movement, PlayerWeaponManager manager)
        {
            PlayerMovementController = movement;
            // A mirror never counts as the local human's weapon and is not equipped, so Update
            // never fires it.
            _spectatorMirror = true;
            isCurrentlyEquipped = false;
        }

        /// <summary>The server's ammo for this weapon (clip, spare clips); a reset also ends a reload. The clip counts only
        /// once the server has seen or refused this weapon's last shot (lastShotSeq, the server's last accepted sequence).</summary>
        public void ApplyServerAmmoSnapshot(int ammo, int stash, bool ammoReset, int lastShotSeq = -1)
        {
            if (ammoReset && isReloading)
            {
                CancelInvoke(nameof(CompleteReload));
                isReloading = false;
            }
            // Shots not yet acknowledged have already taken ammo off the clip, so the server count
            // is taken only after a reset, once the server has accepted this weapon's latest
            // sequence, or when that latest shot was refused. Example: shot 7 fired and the clip
            // shows 22 locally; a snapshot with lastShotSeq 6 and ammo 23 leaves the clip at 22.
            if (ammo >= 0 && (ammoReset || lastShotSeq >= _fireSeq || _refusedSeq == _fireSeq))
                Ammoleft = ammo;
            if (stash >= 0)
                Clips = stash;
        }

        /// <summary>The server's answer to a fire intent: its ammo count wins; a fire-rate refusal delays the next shot and sends
        /// the last shot again when the server allows it.</summary>
        public void ApplyServerFireResult(int seq, int pelletIndex, int ammo, bool accepted, string reason, int retryAfterMs)
        {
            // A refusal with a retry time pushes the next local shot back; Max never brings it
            // forward.
            if (!accepted && retryAfterMs > 0)
                _nextFireTime = Mathf.Max(_nextFireTime, Time.time + retryAfterMs / 1000f);
            // Only the first pellet of a shot is checked; the others follow it. The shot goes again when the server allows
            // it, and the next one waits the fire rate after it.
            if (!accepted && seq == _fireSeq && (retryAfterMs > 0 || pelletIndex > 0))
            {
                if (retryAfterMs > 0)
                {
                    Invoke(nameof(ResendLastShot), retryAfterMs / 1000f);
                    // The next shot waits for the retry plus one fire-rate interval, so it comes
                    // after the resend and _lastShot still holds this shot's pellets when
                    // ResendLastShot runs. Example: retryAfterMs 150 and FirstModeFireRate 0.1
                    // allow no new shot for 0.25 s.
                    _nextFireTime = Mathf.Max(_nextFireTime, Time.time + retryAfterMs / 1000f + FirstModeFireRate);
                }
                return;
            }
            // An answer for an older sequence does not set ammo, since later shots have already
            // counted down locally.
            if (ammo >= 0 && seq >= _fireSeq)
                Ammoleft = ammo;
            // Records the refusal so the next ammo snapshot may overwrite the clip even though
            // this sequence was never accepted.
            if (!accepted && seq == _fireSeq)
                _refusedSeq = seq;
        }

        void ResendLastShot()
        {
            foreach (JObject intent in _lastShot)
                MultiplayerNetwork.SendServerMessage(intent);
        }

        public void MaintainBombPlantHoldVisual() => SetAnimBool("Planting", true);

        public void InterruptBombPlantHoldVisual() => SetAnimBool("Planting", false);

        public void PlaySpectatorBombPlantAnimation() => MaintainBombPlantHoldVisual();

        public void PlaySpectatorGrenadeThrowAnimation(string anim) => PlayNewAnimatorAnimation(string.IsNullOrEmpty(anim) ? "Throw" : anim);

        public void PlayNewAnimatorAnimation(string trigger)
        {
            if (string.IsNullOrEmpty(trigger))
                return;
            if (WeaponAnimatorNew != null) WeaponAnimatorNew.SetTrigger(trigger);
            if (WeaponCharacterAnimatorNew != null) WeaponCharacterAnimatorNew.SetTrigger(trigger);
        }

        public void PlayFireAnimationFromStart() => PlayFromStart(FireTrigger);

        public void PlayReloadAnimationFromStart() => PlayFromStart(ReloadTrigger);

        void PlayFromStart(string state)
        {
            if (WeaponAnimatorNew != null) WeaponAnimatorNew.Play(state, 0, 0f);
            if (WeaponCharacterAnimatorNew != null) WeaponCharacterAnimatorNew.Play(state, 0, 0f);
        }

        void SetAnimBool(string name, bool value)
        {
            if (WeaponAnimatorNew != null) WeaponAnimatorNew.SetBool(name, value);
            if (WeaponCharacterAnimatorNew != null) WeaponCharacterAnimatorNew.SetBool(name, value);
        }

        public void PlayManagedMuzzleFlash()
        {
            if (Weaponbarrel != null)
                GameManager.SpawnWeaponMuzzleFlash(Weaponbarrel, WeaponType1 == WeaponClass.Pistol, IsLocalHumanWeapon || _spectatorMirror);
        }

        /// <summary>After the camera rig was rebuilt, the weapon camera is looked up under the player's camera again.</summary>
        public void RefreshCameraFromMovement()
        {
            Transform cam = PlayerMovementController != null ? PlayerMovementController.PlayerCamera : null;
            // Only fills an unset camera, and inactive children count.
            if (WeaponCamera == null && cam != null)
                WeaponCamera = cam.GetComponentInChildren<Camera>(true);
        }

        /// <summary>While registered (the equipped weapon), spray builds up when firing and recovers when not.</summary>
        public void RegisterSprayRecoveryListener() => _sprayRecovery = true;

        public void UnregisterSprayRecoveryListener()
        {
            _sprayRecovery = false;
            _spray = 0f;
        }

        /// <summary>Mad Santa's weapon: unlimited ammo, no reserve needed.</summary>
        public void SetNew2027MadSantaStats(bool isSanta)
        {
            _madSantaStats = isSanta;
            // Fills the clip. After that, Fire takes no rounds and CompleteReload takes no spare
            // clips for Santa.
            if (isSanta)
                Ammoleft = ClipSize;
        }

        /// <summary>A small pool of 2D sources for the local player's own shots (fast fire overlaps).</summary>
        public static AudioSource RentFirstPersonFireSource()
        {
            // Built on first use, and built again if its first source has been destroyed.
            if (_firePool == null || _firePool[0] == null)
            {
                GameObject holder = new GameObject("FirstPersonFireAudio");
                DontDestroyOnLoad(holder);
                _firePool = new AudioSource[8];
                for (int i = 0; i < _firePool.Length; i++)
                {
                    _firePool[i] = holder.AddComponent<AudioSource>();
                    _firePool[i].playOnAwake = false;
                    _firePool[i].spatialBlend = 0f;
                }
            }
            // Round robin over 8 sources, so the ninth shot stops and reuses the first.
            AudioSource src = _firePool[_firePoolIndex++ % _firePool.Length];
            src.Stop();
            return src;
        }

        /// <summary>
        /// A 2D source ignores distance, so the 1 and 50 limits do not change the volume.
        /// </summary>
        public static void PlayDisposable2DOneShot(AudioClip clip, float volume, Transform parent) => PlayDisposable(clip, volume, parent, null, 1f, 50f);

        public static void PlayDisposableWorldOneShot(AudioClip clip, float volume, Vector3 position, float minDistance, float maxDistance) =>
            PlayDisposable(clip, volume, null, position, minDistance, maxDistance);

        public static void PlayFirstPersonWeaponSfx(AudioClip clip, bool spatial, Transform parent)
        {
            if (spatial && parent != null)
                PlayDisposableWorldOneShot(clip, 1f, parent.position, 1f, 30f);
            else
                PlayDisposable2DOneShot(clip, 1f, parent);
        }

        /// <summary>A one-shot on its own object that removes itself when the clip ends (2D, or 3D at a position).</summary>
        static void PlayDisposable(AudioClip clip, float volume, Transform parent, Vector3? position, float minDistance, float maxDistance)
        {
            if (clip == null)
                return;
            GameObject go = new GameObject("OneShot_" + clip.name);
            if (parent != null)
                go.transform.SetParent(parent, false);
            if (position.HasValue)
                go.transform.position = position.Value;
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = position.HasValue ? 1f : 0f;
            src.minDistance = minDistance;
            src.maxDistance = maxDistance;
            src.PlayOneShot(clip, volume);
            // The object lives 0.1 s past the end of the clip.
            Destroy(go, clip.length + 0.1f);
        }

        public static bool IsBombPlantAnimState(Animator animator) => animator != null && animator.GetBool("Planting");

        /// <summary>
        /// Prefab assets have no valid scene, so this is true only for objects in a scene.
        /// </summary>
        public static bool IsSceneHierarchyInstance(GameObject go) => go != null && go.scene.IsValid();
    }
}

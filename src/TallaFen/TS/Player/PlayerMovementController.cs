using Newtonsoft.Json.Linq;
using TallaFen.TS.Controls;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;

namespace TallaFen.TS.Player
{
    /// <summary>
    /// Moves the player through its CharacterController: walk, slow walk, crouch, jump and gravity,
    /// from the local input or, for a client bot on the master, from the Bot* fields. In a
    /// server-authoritative room it also streams the input to the server and takes its corrections.
    /// Holds the first-person camera rig and the bomb-carrier and plant-zone state.
    /// </summary>
    public class PlayerMovementController : MonoBehaviour
    {
        public static bool FootstepAcousticsEnabled = true;

        public NetworkView PlayerPhotonView;
        public PlayerStats PlayerStatistics;
        public PlayerThirdPersonController PlayerThirdPersonController;
        public CharacterController controller;
        public Transform PlayerCamera;
        public Transform PlayerWeaponHolder;
        public MouseLook PlayerMouseLook;
        public GameObject PlayerLegs;
        public Animator PlayerLegsAnimator;
        /// <summary>Camera offset while crouched (its y lowers the eye).</summary>
        public Vector3 PlayerCameraOffset = new Vector3(0f, -0.6f, 0f);

        public float walkSpeed = 6f;
        public float jumpSpeed = 8f;
        public float gravity = 20f;
        public float slowWalkFactor = 0.52f;
        public float crouchFactor = 0.34f;
        public float PlayerCrouchedHeight = 1.2f;

        public bool hasBomb;
        public bool InPlantZoneA;
        public bool InPlantZoneB;
        public bool WasStanding = true;
        public bool New2027SantaFrozen;

        public float BotMoveInputX;
        public float BotMoveInputY;
        public bool BotJumpRequested;
        public Vector3? BotAimWorldPoint;
        public bool BotCombatAim;
        public bool BotWantsCrouch;
        public bool BotWalkOnly;

        public WalkingState PlayerWalkingState;
        public float PlayerMovementVelocity;
        public bool IsGrounded;
        public bool IsCrouching;

        Vector3 _velocity;
        float _standingHeight = 2f;
        Vector3 _cameraBase;
        bool _cameraBaseKnown;
        bool _botLinkJumping;
        Vector3 _lastPosition;
        int _inputSeq;
        int _lastStateSeq;
        float _nextInputSendAt;
        bool _jumpLatched;
        float _nextZoneCheckAt;
        static BombZone[] _zones;

        public float HorizontalSpeed => GetHorizontalVelocity().magnitude;
        public string ActivePlantSiteLetter => InPlantZoneA ? "A" : InPlantZoneB ? "B" : "";

        public static void SetFootstepAcousticsEnabled(bool enabled) => FootstepAcousticsEnabled = enabled;

        void Awake()
        {
            if (PlayerPhotonView == null) PlayerPhotonView = GetComponent<NetworkView>();
            if (PlayerStatistics == null) PlayerStatistics = GetComponent<PlayerStats>();
            if (PlayerThirdPersonController == null) PlayerThirdPersonController = GetComponentInChildren<PlayerThirdPersonController>(true);
            if (controller == null) controller = GetComponent<CharacterController>();
            if (PlayerMouseLook == null) PlayerMouseLook = GetComponentInChildren<MouseLook>(true);
            if (controller != null) _standingHeight = controller.height;
            _lastPosition = transform.position;
        }

        /// <summary>The local human, or a client bot simulated on the master.</summary>
        bool IsSimulatedHere
        {
            get
            {
                if (PlayerStatistics != null && PlayerStatistics.IsServerControlledBot)
                    return false;
                if (PlayerStatistics != null && PlayerStatistics.IsClientBot)
                    return MultiplayerNetwork.isMasterClient;
                return PlayerPhotonView != null && PlayerPhotonView.isMine;
            }
        }

        bool IsBot => PlayerStatistics != null && (PlayerStatistics.IsClientBot || PlayerStatistics.IsServerControlledBot);

        void Update()
        {
            float dt = Time.deltaTime;
            if (Time.time >= _nextZoneCheckAt)
                RefreshPlantZones();
            if (!IsSimulatedHere || controller == null || !controller.enabled)
            {
                // Remote copies: velocity from their synced motion drives the body animation.
                if (dt > 0f)
                    _velocity = (transform.position - _lastPosition) / dt;
                _lastPosition = transform.position;
                PlayerMovementVelocity = HorizontalSpeed;
                return;
            }

            bool alive = PlayerStatistics == null || PlayerStatistics.isAlive;
            float x = 0f, y = 0f;
            bool jump = false, crouch = false, slow = false;
            if (IsBot)
            {
                x = BotMoveInputX;
                y = BotMoveInputY;
                jump = BotJumpRequested || _botLinkJumping && IsGrounded;
                BotJumpRequested = false;
                crouch = BotWantsCrouch;
                slow = BotWalkOnly;
                AimBot(dt);
            }
            else if (PlayerInputManager.instance != null)
            {
                PlayerInputManager input = PlayerInputManager.instance;
                bool frozen = input.FreezePlayerControls || input.FreezeMovementOnly;
                if (!frozen)
                {
                    x = input.InputX;
                    y = input.InputY;
                    jump = input.Jump || PlayerInputManager.PcKeyDown(KeyCode.Space);
                    crouch = PlayerInputManager.PcKeyHeld(KeyCode.LeftControl)
                        || input.inputMobile != null && input.inputMobile.down != null && input.inputMobile.down.Pressed;
                    slow = PlayerInputManager.PcKeyHeld(KeyCode.LeftShift);
                }
                input.Jump = false;
            }
            if (!alive || New2027SantaFrozen)
            {
                x = y = 0f;
                jump = false;
            }
            _jumpLatched |= jump;

            SetCrouch(crouch);
            Vector3 move = transform.right * x + transform.forward * y;
            if (move.sqrMagnitude > 1f)
                move.Normalize();
            float speed = walkSpeed * (IsCrouching ? crouchFactor : slow ? slowWalkFactor : 1f);
            move *= speed;

            if (controller.isGrounded && _velocity.y <= 0f)
                _velocity.y = jump ? jumpSpeed : -1f;
            else
                _velocity.y -= gravity * dt;
            _velocity.x = move.x;
            _velocity.z = move.z;
            controller.Move(_velocity * dt);

            IsGrounded = controller.isGrounded;
            PlayerMovementVelocity = move.magnitude;
            PlayerWalkingState = PlayerMovementVelocity < 0.05f ? WalkingState.Idle
                : IsCrouching || slow ? WalkingState.Walking : WalkingState.Running;
            if (PlayerLegsAnimator != null)
            {
                PlayerLegsAnimator.SetFloat("Speed", PlayerMovementVelocity);
                PlayerLegsAnimator.SetBool("Crouched", IsCrouching);
            }
            if (IsBot && PlayerThirdPersonController != null)
                PlayerThirdPersonController.ApplyServerBotLocomotion(_velocity, IsGrounded, transform.rotation, IsCrouching);
            _lastPosition = transform.position;

            if (!IsBot && MultiplayerNetwork.IsServerAuthoritativeTdmRoom && Time.unscaledTime >= _nextInputSendAt)
                SendInput(x, y, crouch, slow);
        }

        /// <summary>Streams the input (20 per second) to the server, which moves the player's authoritative capsule.</summary>
        void SendInput(float x, float y, bool crouch, bool slow)
        {
            _nextInputSendAt = Time.unscaledTime + 0.05f;
            MultiplayerNetwork.SendServerMessage(new JObject
            {
                ["type"] = "gn_player_input",
                ["viewId"] = PlayerPhotonView.viewID,
                ["seq"] = ++_inputSeq,
                ["inputX"] = x,
                ["inputY"] = y,
                ["yaw"] = transform.eulerAngles.y,
                ["pitch"] = GetLookPitchDegrees(),
                ["jump"] = _jumpLatched,
                ["crouch"] = crouch,
                ["slowWalk"] = slow
            });
            _jumpLatched = false;
        }

        /// <summary>A bot turns its body toward its aim point (faster in combat) and tilts the camera to it.</summary>
        void AimBot(float dt)
        {
            if (BotAimWorldPoint == null || BotAimWorldPoint.Value == Vector3.zero)
                return;
            Vector3 to = BotAimWorldPoint.Value - (PlayerCamera != null ? PlayerCamera.position : transform.position + Vector3.up * 1.6f);
            if (to.sqrMagnitude < 0.01f)
                return;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), (BotCombatAim ? 720f : 240f) * dt);
            if (PlayerCamera != null)
                PlayerCamera.localRotation = Quaternion.Euler(Mathf.Clamp(-Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg, -85f, 85f), 0f, 0f);
        }

        void SetCrouch(bool crouch)
        {
            if (crouch == IsCrouching)
                return;
            IsCrouching = crouch;
            float h = crouch ? PlayerCrouchedHeight : _standingHeight;
            controller.center += Vector3.up * ((h - controller.height) * 0.5f);
            controller.height = h;
            if (PlayerCamera != null && _cameraBaseKnown)
                PlayerCamera.localPosition = _cameraBase + (crouch ? PlayerCameraOffset : Vector3.zero);
        }

        /// <summary>Plant sites are found by the BombZone volumes on the map (checked 5 times a second).</summary>
        void RefreshPlantZones()
        {
            _nextZoneCheckAt = Time.time + 0.2f;
            if (_zones == null || _zones.Length == 0 || System.Array.Exists(_zones, z => z == null))
                _zones = FindObjectsByType<BombZone>(FindObjectsSortMode.None);
            bool a = false, b = false;
            foreach (BombZone zone in _zones)
            {
                if (zone == null || !zone.isActiveAndEnabled || !zone.IsInZone(transform.position))
                    continue;
                if (zone.zoneType == BombZone.ZoneType.A) a = true; else b = true;
            }
            InPlantZoneA = a;
            InPlantZoneB = b;
        }

        /// <summary>Keeps the first-person camera under this player, switched on (with the look) for the local human only.</summary>
        public void EnsurePlayerCameraHierarchy()
        {
            if (PlayerCamera == null)
            {
                PlayerCamera = new GameObject("PlayerCamera").transform;
                PlayerCamera.SetParent(transform, false);
                PlayerCamera.localPosition = Vector3.up * 1.6f;
            }
            else if (PlayerCamera.parent == null || !PlayerCamera.IsChildOf(transform))
            {
                PlayerCamera.SetParent(transform, false);
            }
            if (!_cameraBaseKnown)
            {
                _cameraBase = PlayerCamera.localPosition;
                _cameraBaseKnown = true;
            }
            bool local = PlayerPhotonView != null && PlayerPhotonView.isMine && !IsBot;
            Camera cam = PlayerCamera.GetComponent<Camera>();
            if (cam != null)
                cam.enabled = local;
            if (local)
                PlayerCamera.gameObject.SetActive(true);
            if (PlayerMouseLook != null)
                PlayerMouseLook.enabled = local;
        }

        public void ResetMovementOnSpawn()
        {
            _velocity = Vector3.zero;
            _botLinkJumping = false;
            _jumpLatched = false;
            BotMoveInputX = BotMoveInputY = 0f;
            BotJumpRequested = false;
            New2027SantaFrozen = false;
            InPlantZoneA = InPlantZoneB = false;
            if (controller != null)
                SetCrouch(false);
            WasStanding = true;
            IsGrounded = true;
            PlayerMovementVelocity = 0f;
            PlayerWalkingState = WalkingState.Idle;
            _lastPosition = transform.position;
            if (PlayerMouseLook != null)
                PlayerMouseLook.SetPitch(0f);
        }

        /// <summary>Removes a camera rig that was taken off the player (death cam) before the player goes.</summary>
        public void DestroyDetachedCameraRig()
        {
            if (PlayerCamera != null && !PlayerCamera.IsChildOf(transform))
                Destroy(PlayerCamera.gameObject);
        }

        /// <summary>The dead local player's view: no first-person weapons or legs.</summary>
        public void HideLocalFirstPersonViewForDeathCam()
        {
            if (PlayerWeaponHolder != null)
                PlayerWeaponHolder.gameObject.SetActive(false);
            if (PlayerLegs != null)
                PlayerLegs.SetActive(false);
        }

        public Vector3 GetHorizontalVelocity() => new Vector3(_velocity.x, 0f, _velocity.z);

        public Vector3 GetMovementVelocity() => _velocity;

        public Vector3 GetRadarWorldPosition() => transform.position;

        public float GetRadarFacingYaw() => transform.eulerAngles.y;

        public float GetLookPitchDegrees()
        {
            if (PlayerMouseLook != null && PlayerMouseLook.enabled)
                return PlayerMouseLook.Pitch;
            return PlayerCamera != null ? Mathf.DeltaAngle(0f, PlayerCamera.localEulerAngles.x) : 0f;
        }

        /// <summary>A bot crossing a nav-mesh link jumps as soon as it stands on ground.</summary>
        public void SetBotLinkJumping(bool jumping) => _botLinkJumping = jumping;

        public void NotifyBotLinkLanded()
        {
            _botLinkJumping = false;
            if (_velocity.y > 0f)
                _velocity.y = 0f;
        }

        /// <summary>
        /// The server's state of the local player: small errors are eased out, large ones (over
        /// 1.5 m) snap. The look direction stays the player's own.
        /// </summary>
        public void ApplyServerMovementState(Vector3 position, Quaternion rotation, Vector3 velocity, int ackSeq, int stateSeq,
            bool grounded, bool crouching, bool landingImpact)
        {
            if (stateSeq > 0 && stateSeq <= _lastStateSeq)
                return;
            _lastStateSeq = stateSeq;
            Vector3 error = position - transform.position;
            if (error.sqrMagnitude > 1.5f * 1.5f || controller == null)
            {
                bool was = controller != null && controller.enabled;
                if (was) controller.enabled = false;
                transform.position = position;
                if (was) controller.enabled = true;
            }
            else if (error.sqrMagnitude > 0.0025f)
            {
                controller.Move(error * 0.3f);
            }
            if (!grounded)
                _velocity.y = velocity.y;
            IsGrounded = grounded;
            _lastPosition = transform.position;
        }

        /// <summary>A remote player's crouch, pitch and motion from the server, shown on its body.</summary>
        public void ApplyServerCrouchPresentation(bool crouching, bool grounded, Quaternion rotation, Vector3 velocity, float pitch)
        {
            IsCrouching = crouching;
            IsGrounded = grounded;
            _velocity = velocity;
            PlayerMovementVelocity = HorizontalSpeed;
            if (PlayerThirdPersonController != null)
            {
                PlayerThirdPersonController.SyncedPitchAngle = pitch;
                PlayerThirdPersonController.ApplyServerBotLocomotion(velocity, grounded, rotation, crouching);
            }
            if (PlayerLegsAnimator != null)
                PlayerLegsAnimator.SetBool("Crouched", crouching);
        }
    }
}

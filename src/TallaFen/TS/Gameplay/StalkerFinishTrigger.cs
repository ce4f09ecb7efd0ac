/*
 * Makes a trigger zone a one-way stage finish for the Stalker mode. When the local, living player
 * crosses it, the stage is reported to StalkerManager, and after a delay a hidden blocking
 * collider and mesh are switched on to wall off the passage. Awake attaches a StalkerTriggerRelay
 * to the trigger collider and binds it to this component, which then receives entries through
 * NotifyColliderEnter. Every frame, the trigger collider is enabled or disabled to follow
 * ShouldKeepDoorsClosed. Once sealed, later crossings are ignored.
 */
using System.Collections;
using UnityEngine;
using TallaFen.TS.Player;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Этапа 2/4: триггер-финиш. После пересечения — короткая задержка, затем стена (блок наглухо).
    /// </summary>
    [DisallowMultipleComponent]
    public class StalkerFinishTrigger : MonoBehaviour
    {
        /// <summary>
        /// The report to the manager needs this value to match the manager's active stage. The
        /// passage is sealed either way.
        /// </summary>
        [Tooltip("2 = финиш этапа 2, 4 = финиш этапа 4 (фантомные плитки).")]
        [SerializeField] private int finishStage = 2;
        /// <summary>
        /// Values of zero or less fall back to 2.5 seconds in NotifyColliderEnter.
        /// </summary>
        [Tooltip("Задержка перед «стеной» — успеть пройти триггер и лазеры.")]
        [SerializeField] private float sealDelaySec = 2.5f;
        [SerializeField] private Collider finishTrigger;
        [SerializeField] private Collider blockingCollider;
        [SerializeField] private MeshRenderer blockingMesh;

        /// <summary>
        /// Once true, NotifyColliderEnter ignores all entries and SealPassage does nothing.
        /// </summary>
        private bool _sealed;
        private Coroutine _sealRoutine;
        /// <summary>
        /// Starts true, so a call with true in Awake returns early and leaves the collider as
        /// authored. Only a change to false reaches the collider.
        /// </summary>
        private bool _finishTriggerEnabled = true;

        private void Awake()
        {
            ResolveReferences();
            BindTriggerColliders();
            ResetPassageOpen();
            // A missing manager counts as doors not kept closed, so the trigger stays enabled.
            SetFinishTriggerEnabled(!(StalkerManager.Resolve()?.ShouldKeepDoorsClosed() ?? false));
        }

        private void ResolveReferences()
        {
            if (finishTrigger == null)
                finishTrigger = GetComponent<Collider>();

            if (blockingCollider == null)
            {
                // Falls back to a child named "Block", then to one named "BlockingCollider".
                var block = transform.Find("Block") ?? transform.Find("BlockingCollider");
                if (block != null)
                    blockingCollider = block.GetComponent<Collider>();
            }

            // The mesh is taken from the same object as the blocking collider.
            if (blockingMesh == null && blockingCollider != null)
                blockingMesh = blockingCollider.GetComponent<MeshRenderer>();
        }

        private void BindTriggerColliders()
        {
            // Forces trigger mode and reuses an existing relay, so repeated binding does not add
            // duplicate relays.
            var fc = finishTrigger != null ? finishTrigger : GetComponent<Collider>();
            if (fc == null)
                return;

            fc.isTrigger = true;
            var relay = fc.GetComponent<StalkerTriggerRelay>();
            if (relay == null)
                relay = fc.gameObject.AddComponent<StalkerTriggerRelay>();
            relay.Bind(this);
        }

        private void ResetPassageOpen()
        {
            _sealed = false;
            if (_sealRoutine != null)
            {
                StopCoroutine(_sealRoutine);
                _sealRoutine = null;
            }
            if (blockingCollider != null)
            {
                blockingCollider.enabled = false;
                // The wall stays solid rather than a trigger, but disabled until the passage is
                // sealed.
                blockingCollider.isTrigger = false;
            }
            if (blockingMesh != null)
                blockingMesh.enabled = false;
        }

        private void Update()
        {
            // Polled every frame. The early return in SetFinishTriggerEnabled means the collider
            // is touched only when the state changes.
            var mgr = StalkerManager.Resolve();
            bool keepClosed = mgr?.ShouldKeepDoorsClosed() ?? false;
            SetFinishTriggerEnabled(!keepClosed);
        }

        private void SetFinishTriggerEnabled(bool enabled)
        {
            if (_finishTriggerEnabled == enabled)
                return;

            _finishTriggerEnabled = enabled;
            // References are resolved again in case they were empty when Awake ran.
            ResolveReferences();
            if (finishTrigger != null)
                finishTrigger.enabled = enabled;
        }

        /// <summary>Вызывается с коллайдера триггера.</summary>
        public void NotifyColliderEnter(Collider other, StalkerTriggerRelay source)
        {
            // The gates run in this order: trigger state, door lock, seal, game type, then the
            // player checks.
            if (!_finishTriggerEnabled)
                return;
            if (StalkerManager.Resolve()?.ShouldKeepDoorsClosed() ?? false)
                return;
            if (_sealed)
                return;
            if (!StalkerManager.IsActiveStalkerGameType())
            {
                Debug.LogWarning("[Stalker] finish skip: режим SG не активен");
                return;
            }

            var player = other.GetComponentInParent<PlayerStats>();
            // Only a player whose PhotonView is locally owned and who is alive passes.
            if (player == null || player.PlayerPhotonView == null || !player.PlayerPhotonView.isMine)
                return;

            if (!player.isAlive || player.PlayerHealth <= 0)
                return;

            var mgr = StalkerManager.Resolve();
            Debug.Log($"[Stalker] finish crossed phase={mgr?.ServerPhase} player={player.name}");

            if (mgr != null)
            {
                if (finishStage == 4 && mgr.IsStage4Active())
                    mgr.ReportFinishCrossed(4);
                else if (finishStage == 2 && mgr.IsStage2Active())
                    mgr.ReportFinishCrossed(2);
                else
                    Debug.LogWarning($"[Stalker] finish ignored (phase={mgr.ServerPhase}, need stage{finishStage})");
            }

            // For example, sealDelaySec 2.5 gives a grace of 3.25 seconds, which lasts 0.75 s past
            // the seal.
            float sealDelay = sealDelaySec > 0f ? sealDelaySec : 2.5f;
            mgr?.GrantFinishCrossGrace(sealDelay + 0.75f);

            // A new crossing before the seal restarts the timer, so the wall appears after the
            // delay measured from the latest crossing.
            if (_sealRoutine != null)
                StopCoroutine(_sealRoutine);
            _sealRoutine = StartCoroutine(SealAfterDelay(sealDelay));
        }

        private IEnumerator SealAfterDelay(float delay)
        {
            if (delay > 0f)
                yield return new WaitForSeconds(delay);
            // The handle is cleared before sealing, so ResetPassageOpen will not stop a routine
            // that has already finished.
            _sealRoutine = null;
            SealPassage();
        }

        /// <summary>
        /// Can be called directly to seal without a delay; _sealed makes repeat calls do nothing.
        /// </summary>
        public void SealPassage()
        {
            if (_sealed)
                return;
            _sealed = true;
            ResolveReferences();

            if (blockingCollider != null)
            {
                blockingCollider.enabled = true;
                blockingCollider.isTrigger = false;
                Debug.Log($"[Stalker] finish sealed collider={blockingCollider.name}");
            }
            else
                Debug.LogWarning("[Stalker] finish seal: blockingCollider не назначен!");

            if (blockingMesh != null)
            {
                blockingMesh.enabled = true;
                Debug.Log($"[Stalker] finish sealed mesh={blockingMesh.name}");
            }
            else if (blockingCollider != null)
                Debug.LogWarning("[Stalker] finish seal: blockingMesh не назначен");
        }

        /// <summary>
        /// Unity calls this in the editor when the component is added or reset; it marks the
        /// collider on this object as a trigger.
        /// </summary>
        private void Reset()
        {
            var col = GetComponent<Collider>();
            if (col != null)
                col.isTrigger = true;
        }
    }
}

/*
 * Streams a dropped weapon's physics pose to WeaponDropManager while this client simulates it, and
 * applies server poses when it does not. Init must run first; until then FixedUpdate returns
 * early. The authority sends a pose every 0.35 seconds if the drop moved at least 0.12 units,
 * freezes and sends once it slows and stops moving, and after 8 seconds stops periodic syncing.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class DroppedWeaponPositionSync : MonoBehaviour
{
    private const float SyncInterval = 0.35f;
    private const float MinMoveToSync = 0.12f;
    private const float SettleVelocity = 0.25f;
    /// <summary>
    /// Seconds after Init after which periodic sends stop and only a single settle-and-send can
    /// still happen.
    /// </summary>
    private const float MaxSyncDuration = 8f;

    private string _dropId;
    private Rigidbody _rb;
    private Vector3 _lastSyncedPos;
    private float _nextSyncTime;
    private float _spawnTime;
    private bool _settled;
    private bool _localPhysicsAuthority;

    public void Init(string dropId, bool localPhysicsAuthority)
    {
        _dropId = dropId;
        _localPhysicsAuthority = localPhysicsAuthority;
        _rb = GetComponent<Rigidbody>();
        _lastSyncedPos = transform.position;
        _spawnTime = Time.time;
        _nextSyncTime = Time.time + SyncInterval;
    }

    private void FixedUpdate()
    {
        if (!_localPhysicsAuthority) return;
        if (string.IsNullOrEmpty(_dropId) || WeaponDropManager.Instance == null || _rb == null) return;

        if (Time.time - _spawnTime > MaxSyncDuration)
        {
            // A drop still faster than 0.25 units per second past 8 seconds is checked each
            // physics step but sends nothing until it slows.
            if (!_settled && _rb.linearVelocity.sqrMagnitude < SettleVelocity * SettleVelocity)
            {
                SettleRigidbody();
                WeaponDropManager.Instance.SendDropPositionSync(_dropId, transform.position, transform.rotation.eulerAngles);
            }
            return;
        }

        if (Time.time < _nextSyncTime) return;
        _nextSyncTime = Time.time + SyncInterval;

        // Speeds are compared squared, so 0.25 units per second becomes 0.0625.
        bool stillMoving = _rb.linearVelocity.sqrMagnitude > SettleVelocity * SettleVelocity;
        float moved = Vector3.Distance(transform.position, _lastSyncedPos);
        // Slow and within 0.12 units of the last sent pose: freeze and send once; later ticks in
        // this state send nothing.
        if (!stillMoving && moved < MinMoveToSync)
        {
            if (!_settled)
            {
                SettleRigidbody();
                WeaponDropManager.Instance.SendDropPositionSync(_dropId, transform.position, transform.rotation.eulerAngles);
            }
            return;
        }

        // A fast drop that moved less than 0.12 units since the last send sends nothing this
        // interval.
        if (moved >= MinMoveToSync)
        {
            _lastSyncedPos = transform.position;
            WeaponDropManager.Instance.SendDropPositionSync(_dropId, transform.position, transform.rotation.eulerAngles);
        }
    }

    public bool IsLocalPhysicsAuthority => _localPhysicsAuthority;
    public bool HasSettled => _settled;

    private void SettleRigidbody()
    {
        _settled = true;
        if (_rb == null) return;
        _rb.linearVelocity = Vector3.zero;
        _rb.angularVelocity = Vector3.zero;
        _rb.Sleep();
    }

    public void ApplyServerPose(Vector3 pos, Vector3 euler)
    {
        // A non-authority drop still moving fast is nudged rather than snapped: velocity gains
        // twice the position error, capped at 4, so 1 unit off adds 2 units per second and 3 units
        // off adds 4; rotation moves 20% toward the target.
        if (!_localPhysicsAuthority && _rb != null && _rb.linearVelocity.sqrMagnitude > SettleVelocity * SettleVelocity)
        {
            Vector3 correction = pos - _rb.position;
            _rb.linearVelocity += Vector3.ClampMagnitude(correction * 2f, 4f);
            _rb.rotation = Quaternion.Slerp(_rb.rotation, Quaternion.Euler(euler), 0.2f);
            _lastSyncedPos = pos;
            return;
        }

        // Otherwise the pose is snapped: the body is made dynamic with gravity, stopped, placed,
        // then put to sleep through SettleRigidbody.
        if (_rb != null)
        {
            _rb.isKinematic = false;
            _rb.useGravity = true;
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
        }
        transform.SetPositionAndRotation(pos, Quaternion.Euler(euler));
        _lastSyncedPos = pos;
        SettleRigidbody();
    }
}

/*
 * Simulates a thrown grenade on the owning client and mirrors it on others, with a static registry
 * mapping sync IDs to live grenades. The authority sends position and velocity every 0.05 seconds.
 * Remote copies receive them through ApplyNetworkState, snap the rigidbody, and keep blending
 * toward the last state in FixedUpdate. On the authority, smoke grenades detonate only after
 * resting on a floor for a settle time and then a fuse, with a 20-second hard limit.
 * ApplyServerIdentity re-keys a grenade to a server ID and hands authority away, and OnDestroy
 * removes it from the registry.
 */
using System.Collections;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

/// <summary>
/// Flying grenade world object. The authority simulates the trajectory; remote clients interpolate.
/// </summary>
public class ThrownGrenade : MonoBehaviour
{
    private const float SmokeAbsoluteMaxSeconds = 20f;
    /// <summary>
    /// A floor normal Y of 0.62 accepts surfaces tilted up to about 52 degrees from horizontal.
    /// </summary>
    private const float FloorNormalMinY = 0.62f;
    private const float RestSpeedThreshold = 2f;
    /// <summary>
    /// The ray starts 0.05 above the pivot, so the floor must lie within about 0.37 below it.
    /// </summary>
    private const float FloorRayDistance = 0.42f;

    static int _nextSyncId = 1;

    public GrenadeKind Kind { get; private set; }
    public int ThrowerPhotonId { get; private set; }
    public int SyncId { get; private set; }
    public int SourceWeaponId { get; private set; }
    public int SkinTemplateId { get; private set; } = -1;
    public bool HasDetonated => _hasDetonated;
    public float SpawnTime => _spawnTime;
    public float EstimatedDetonationAt { get; private set; }

    Rigidbody _rb;
    bool _isAuthority;
    bool _smokeGroundMode;
    float _smokeFuseSeconds = 2f;
    float _smokeSettleBeforeFuse = 0.55f;
    bool _hasDetonated;
    float _spawnTime;
    float _groundStableSince = -1f;
    float _fuseCountdownStart = -1f;
    float _syncTimer;
    Vector3 _interpTarget;
    Vector3 _interpVel;
    bool _hasInterpTarget;
    bool _skinApplied;
    Coroutine _skinApplyRoutine;

    /// <summary>
    /// The counter starts at 1 and is incremented before use, so local IDs start at 2 and count up.
    /// </summary>
    public static int AllocateSyncId() => System.Threading.Interlocked.Increment(ref _nextSyncId);

    public void Init(GrenadeKind kind, int throwerPhotonId, bool isAuthority, int syncId = 0, int sourceWeaponId = -1,
        float smokeFuseAfterGround = 2f, float smokeSettleOnGround = 0.55f)
    {
        // A GrenadeWorldBehaviour on the same object overrides the passed kind unless its own kind
        // is None.
        var gwb = GetComponent<GrenadeWorldBehaviour>();
        if (gwb != null && gwb.Kind != GrenadeKind.None)
            kind = gwb.Kind;

        Kind = kind;
        SourceWeaponId = sourceWeaponId;
        ThrowerPhotonId = throwerPhotonId;
        _isAuthority = isAuthority;
        SyncId = syncId > 0 ? syncId : AllocateSyncId();
        _spawnTime = Time.time;
        // Non-smoke grenades estimate detonation as spawn time plus the fuse argument, at least
        // 0.05 seconds; smoke stays at 0 until its fuse starts on the ground.
        EstimatedDetonationAt = kind == GrenadeKind.Smoke
            ? 0f
            : _spawnTime + Mathf.Max(0.05f, smokeFuseAfterGround);
        _smokeGroundMode = kind == GrenadeKind.Smoke;
        if (_smokeGroundMode)
        {
            if (gwb != null)
            {
                // Prefab values replace the smoke arguments only when they exceed 0.05 seconds.
                if (gwb.FuseSeconds > 0.05f)
                    smokeFuseAfterGround = gwb.FuseSeconds;
                if (gwb.SmokeGroundSettleSeconds > 0.05f)
                    smokeSettleOnGround = gwb.SmokeGroundSettleSeconds;
            }
            _smokeFuseSeconds = smokeFuseAfterGround;
            _smokeSettleBeforeFuse = smokeSettleOnGround;
        }

        _rb = GetComponent<Rigidbody>();
        if (_rb == null)
            _rb = gameObject.AddComponent<Rigidbody>();
        _rb.useGravity = true;
        _rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

        _syncTimer = 0.05f;
        WeaponDropManager.IgnoreDropCollisionsWithGrenade(this);
    }


    public void ApplyThrownWorldScale(float scale)
    {
        // Multiplies the current scale, so repeated calls compound. A factor at or below 0.01
        // means 1, and a zero scale is treated as one; for example, base 0.5 with factor 2 gives
        // 1.
        if (scale <= 0.01f)
            scale = 1f;
        Vector3 baseScale = transform.localScale;
        if (baseScale.sqrMagnitude < 0.0001f)
            baseScale = Vector3.one;
        transform.localScale = baseScale * scale;
    }

    public void ApplySkinTemplateId(int skinTemplateId)
    {
        // Negative IDs are ignored, as is an ID already applied; if the first attempt fails, a
        // single retry routine is started.
        if (skinTemplateId < 0 || (SkinTemplateId == skinTemplateId && _skinApplied))
            return;

        SkinTemplateId = skinTemplateId;
        TryApplySkinTemplate();
        if (!_skinApplied && _skinApplyRoutine == null)
            _skinApplyRoutine = StartCoroutine(RetryApplySkinTemplate(skinTemplateId));
    }

    bool TryApplySkinTemplate()
    {
        var resolved = WeaponSkinVisual.Resolve(SkinTemplateId);
        if (!resolved.found || resolved.skin == null)
            return false;

        WeaponSkinVisual.ApplySkin(gameObject, resolved.skin);
        _skinApplied = true;
        return true;
    }

    IEnumerator RetryApplySkinTemplate(int skinTemplateId)
    {
        // Retries every 0.25 real seconds for up to 5 seconds, and stops early once applied or
        // once a different template ID has been set.
        float timeout = Time.realtimeSinceStartup + 5f;
        while (!_skinApplied && SkinTemplateId == skinTemplateId && Time.realtimeSinceStartup < timeout)
        {
            yield return new WaitForSecondsRealtime(0.25f);
            TryApplySkinTemplate();
        }
        _skinApplyRoutine = null;
        if (!_skinApplied && SkinTemplateId == skinTemplateId)
            Debug.LogWarning($"[ThrownGrenade] Could not apply skin templateId={skinTemplateId}; skin catalog or texture is unavailable.");
    }

    public float SmokeFuseRemaining
    {
        get
        {
            // -1 means no fuse is counting: the grenade is not smoke, has already detonated, or
            // has not yet settled on the floor.
            if (!_smokeGroundMode || _hasDetonated || _fuseCountdownStart < 0f)
                return -1f;
            return Mathf.Max(0f, _smokeFuseSeconds - (Time.time - _fuseCountdownStart));
        }
    }

    public bool SmokeFuseCounting => _smokeGroundMode && !_hasDetonated && _fuseCountdownStart > 0f;

    /// <summary>Remote client: follow server state.</summary>
    public void ApplyNetworkState(Vector3 pos, Vector3 vel)
    {
        // The authority owns the simulation, so network state is applied only on remote copies;
        // the rigidbody is snapped at once and the target is stored for FixedUpdate blending.
        if (_isAuthority)
            return;
        _interpTarget = pos;
        _interpVel = vel;
        _hasInterpTarget = true;
        if (_rb != null)
        {
            _rb.position = pos;
            _rb.linearVelocity = vel;
        }
        else
            transform.position = pos;
    }

    void FixedUpdate()
    {
        if (_isAuthority && _smokeGroundMode && !_hasDetonated)
            UpdateSmokeCs2Detonation();
        if (_isAuthority || !_hasInterpTarget || _rb == null)
            return;
        // Positions more than 0.5 units off (squared 0.25) move 35% of the way to the target each
        // physics step, and closer ones are left to physics; velocity always blends 25% toward the
        // received value.
        if ((_interpTarget - _rb.position).sqrMagnitude > 0.25f)
            _rb.position = Vector3.Lerp(_rb.position, _interpTarget, 0.35f);
        _rb.linearVelocity = Vector3.Lerp(_rb.linearVelocity, _interpVel, 0.25f);
    }

    void Update()
    {
        if (!_isAuthority)
            return;

        _syncTimer -= Time.deltaTime;
        if (_syncTimer > 0f || _rb == null)
            return;
        // The timer is reset rather than carried over, so sends come at most once per 0.05
        // seconds, about 20 per second.
        _syncTimer = 0.05f;

        Vector3 p = _rb.position;
        Vector3 v = _rb.linearVelocity;
        MultiplayerNetwork.SendServerMessage(new JObject
        {
            ["type"] = "gn_grenade_sync",
            ["id"] = SyncId,
            ["px"] = p.x,
            ["py"] = p.y,
            ["pz"] = p.z,
            ["vx"] = v.x,
            ["vy"] = v.y,
            ["vz"] = v.z
        });

        // The 20-second smoke limit is checked only on send ticks, so it can fire up to one sync
        // interval late.
        if (_smokeGroundMode && !_hasDetonated && Time.time - _spawnTime > SmokeAbsoluteMaxSeconds)
            DetonateNow();
    }

    void UpdateSmokeCs2Detonation()
    {
        // Any step off the floor resets both timers, so a bounce restarts the wait; with the
        // defaults 0.55 and 2, detonation comes at least 2.55 seconds after the grenade last came
        // to rest.
        if (!IsRestingOnFloor())
        {
            _groundStableSince = -1f;
            _fuseCountdownStart = -1f;
            return;
        }

        if (_groundStableSince < 0f)
            _groundStableSince = Time.time;

        if (Time.time - _groundStableSince < _smokeSettleBeforeFuse)
            return;

        if (_fuseCountdownStart < 0f)
            _fuseCountdownStart = Time.time;

        EstimatedDetonationAt = _fuseCountdownStart + _smokeFuseSeconds;
        if (Time.time - _fuseCountdownStart >= _smokeFuseSeconds)
            DetonateNow();
    }

    bool IsRestingOnFloor()
    {
        if (_rb == null)
            return false;
        // Resting requires a speed of at most 2, a non-trigger hit just below on any layer, a
        // floor-like normal, and a collider not tagged as a player.
        if (_rb.linearVelocity.magnitude > RestSpeedThreshold)
            return false;
        if (!Physics.Raycast(transform.position + Vector3.up * 0.05f, Vector3.down, out var hit, FloorRayDistance, ~0,
                QueryTriggerInteraction.Ignore))
            return false;
        if (hit.normal.y < FloorNormalMinY)
            return false;
        if (hit.collider != null
            && (hit.collider.CompareTag("Player") || hit.collider.CompareTag("PlayerHitbox")))
            return false;
        return true;
    }

    void DetonateNow()
    {
        if (_hasDetonated)
            return;
        // The flag is set before the detonation call, so a repeat call during or after it does
        // nothing.
        _hasDetonated = true;
        PlayerStats.DetonateThrownGrenade(gameObject, ThrowerPhotonId, Kind);
    }

    public void ApplyServerIdentity(int serverId, Vector3 position, Vector3 velocity)
    {
        // Nonpositive IDs and the current ID leave the grenade untouched. Otherwise it is re-keyed
        // in the registry under the server ID, becomes a non-authority copy, and is moved to the
        // given state.
        if (serverId <= 0 || SyncId == serverId)
            return;

        ThrownGrenadeRegistry.Unregister(SyncId);
        SyncId = serverId;
        _isAuthority = false;
        if (_rb != null)
        {
            _rb.position = position;
            _rb.linearVelocity = velocity;
        }
        else
            transform.position = position;

        ThrownGrenadeRegistry.Register(this);
    }

    void OnDestroy()
    {
        ThrownGrenadeRegistry.Unregister(SyncId);
    }
}

public static class ThrownGrenadeRegistry
{
    static readonly System.Collections.Generic.Dictionary<int, ThrownGrenade> _byId = new System.Collections.Generic.Dictionary<int, ThrownGrenade>();

    public static void Register(ThrownGrenade g)
    {
        if (g == null)
            return;
        // A grenade registered under an ID already present replaces the earlier entry.
        _byId[g.SyncId] = g;
    }

    public static void Unregister(int id)
    {
        _byId.Remove(id);
    }

    public static bool TryGet(int id, out ThrownGrenade g)
    {
        return _byId.TryGetValue(id, out g);
    }

    /// <summary>
    /// A live view of the dictionary values, not a copy.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<ThrownGrenade> Active => _byId.Values;

    public static void DestroyAll()
    {
        if (_byId.Count == 0)
            return;

        // Object.Destroy is deferred, so each grenade's OnDestroy runs after Clear, and its
        // Unregister finds nothing to remove.
        var grenades = new System.Collections.Generic.List<ThrownGrenade>(_byId.Values);
        for (int i = 0; i < grenades.Count; i++)
        {
            var grenade = grenades[i];
            if (grenade != null)
                Object.Destroy(grenade.gameObject);
        }
        _byId.Clear();
    }
}

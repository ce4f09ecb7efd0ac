/*
 * Computes grenade launch positions and velocities and prepares the rigidbody that receives them.
 * Compute picks one of two presets by hold time and adds a capped bonus from the player's
 * horizontal speed. ComputeTowardPoint solves a launch pitch analytically, then scores it and a
 * 5-by-5 grid of yaw and pitch variations with a stepped bounce simulation, keeping whichever ends
 * nearest the target. ApplyToRigidbody resets the body and applies the chosen vector as a force,
 * which is why ComputeTowardPoint divides its velocity by the fixed step.
 */
using UnityEngine;
using TallaFen.TS.Player;

/// <summary>
/// Shared grenade throw math.
/// </summary>
public static class GrenadeThrowPhysics
{
    /// <summary>
    /// Tuning for one preset: offset shifts the release point, upVectorLength tilts the aim upward
    /// before renormalizing, and the speed bonus is forcePerMoveSpeed times horizontal speed,
    /// capped at forceLimit.
    /// </summary>
    private struct ThrowParams
    {
        public Vector3 offset;
        public float upVectorLength;
        public float throwForce;
        public float forcePerMoveSpeed;
        public float forceLimit;
    }

    /// <summary>Short tap throw: low force, steep upward tilt, released slightly below the origin.</summary>
    private static readonly ThrowParams NearThrowParameters = new ThrowParams
    {
        offset = new Vector3(0f, -0.1f, 0f),
        upVectorLength = 0.5f,
        throwForce = 215f,
        forcePerMoveSpeed = 0f,
        forceLimit = 0f
    };

    /// <summary>
    /// Held throw: force <c>1000</c>, up <c>0.1</c>, offset <c>0.05</c>,
    /// speed bonus <c>45 * horizontal speed</c>, clamped to <c>300</c>.
    /// </summary>
    private static readonly ThrowParams FarThrowParameters = new ThrowParams
    {
        offset = new Vector3(0f, 0.05f, 0f),
        upVectorLength = 0.1f,
        throwForce = 1000f,
        forcePerMoveSpeed = 45f,
        forceLimit = 300f
    };

    public struct ThrowSetup
    {
        public Vector3 position;
        public Vector3 velocity;
        public bool nearThrow;
    }

    public static ThrowSetup Compute(Vector3 origin, Vector3 forward, Transform playerRoot, float holdSeconds, GrenadeKind kind)
    {
        bool nearThrow = holdSeconds < 0.2f;
        ThrowParams p = nearThrow ? NearThrowParameters : FarThrowParameters;
        // Forward vectors shorter than about 0.03 (squared length under 0.001) are replaced by
        // world forward.
        if (forward.sqrMagnitude < 0.001f)
            forward = Vector3.forward;

        // Adding the up part before renormalizing tilts the aim. For a level forward, the near
        // preset's 0.5 gives about 27 degrees up and the far preset's 0.1 about 6 degrees.
        Vector3 dir = (forward.normalized + Vector3.up * p.upVectorLength).normalized;
        // Example: a far throw at horizontal speed 5 adds min(225, 300) = 225, for a total of
        // 1225. At speed 8 the 360 is capped to 300, for 1300. The near preset adds 0 because both
        // of its factors are 0.
        float speed = Mathf.Min(GetHorizontalMoveSpeed(playerRoot) * p.forcePerMoveSpeed, p.forceLimit);
        float throwForce = p.throwForce + speed;

        return new ThrowSetup
        {
            position = origin + p.offset,
            velocity = dir * throwForce,
            nearThrow = nearThrow
        };
    }

    /// <summary>Simulate projectile bounces and minimize distance to the ground impact point.</summary>
    public static ThrowSetup ComputeTowardPoint(
        Vector3 origin,
        Vector3 target,
        Transform playerRoot,
        float fuseSeconds = 3.0f)
    {
        Vector3 gravity = Physics.gravity;
        Vector3 delta = target - origin;
        Vector3 horizontal = new Vector3(delta.x, 0f, delta.z);
        float horizontalDistance = horizontal.magnitude;
        // With no horizontal direction to aim along, the grenade goes straight up with 1000, which
        // the one-step force scaling turns into 20 per second.
        if (horizontalDistance < 0.1f)
        {
            return new ThrowSetup
            {
                position = origin,
                velocity = Vector3.up * 1000f,
                nearThrow = false
            };
        }

        Vector3 forward = horizontal.normalized;
        // Gravity becomes a positive downward magnitude, floored at 0.01 so the pitch division
        // cannot divide by zero.
        float gravityMagnitude = Mathf.Max(0.01f, -gravity.y);
        // throwForce serves as the squared launch speed (20 squared is 400) in the low-arc angle
        // formula tan(pitch) = (v² − sqrt(v⁴ − g(g·x² + 2·y·v²))) / (g·x).
        const float throwForce = 400f;
        const float throwSpeed = 20f;
        float throwForceSq = throwForce * throwForce;
        float discriminant = throwForceSq
            - gravityMagnitude
              * (gravityMagnitude * horizontalDistance * horizontalDistance
                 + 2f * delta.y * throwForce);

        // Example with gravity 9.81, 10 units away on level ground: the discriminant is 160000 −
        // 9.81·981 ≈ 150376, its root ≈ 387.8, tan ≈ 12.2/98.1 ≈ 0.124, so pitch ≈ 7.1 degrees. A
        // negative discriminant means the target is out of reach at speed 20, and 45 degrees is
        // used instead.
        float pitchRad = discriminant >= 0f
            ? Mathf.Atan((throwForce - Mathf.Sqrt(discriminant)) / (gravityMagnitude * horizontalDistance))
            : 45f * Mathf.Deg2Rad;

        // moveSpeed only caps the inherited velocity. That velocity comes from GetMovementVelocity
        // with its vertical part removed, limited to moveSpeed and to at most 4.
        float moveSpeed = GetHorizontalMoveSpeed(playerRoot);
        Vector3 moveVelocity = Vector3.zero;
        PlayerMovementController movement = playerRoot != null
            ? playerRoot.GetComponent<PlayerMovementController>()
              ?? playerRoot.GetComponentInChildren<PlayerMovementController>()
            : null;
        if (movement != null)
        {
            moveVelocity = movement.GetMovementVelocity();
            moveVelocity.y = 0f;
            moveVelocity = Vector3.ClampMagnitude(moveVelocity, Mathf.Min(moveSpeed, 4f));
        }

        Vector3 best = forward * (Mathf.Cos(pitchRad) * throwSpeed)
                     + Vector3.up * (Mathf.Sin(pitchRad) * throwSpeed)
                     + moveVelocity;
        float bestMiss = SimulateBounceDistance(origin, best, target, playerRoot, gravity, fuseSeconds);

        Quaternion headToward = Quaternion.LookRotation(forward, Vector3.up);
        // Tries 5 yaw offsets times 5 pitch offsets, 25 simulations beyond the baseline. A
        // candidate wins only when strictly closer, so ties keep the earlier one.
        for (int yawIndex = 0; yawIndex < _yawOffsets.Length; yawIndex++)
        {
            Quaternion yaw = headToward * Quaternion.Euler(0f, _yawOffsets[yawIndex], 0f);
            Vector3 direction = yaw * Vector3.forward;

            for (int pitchIndex = 0; pitchIndex < _pitchOffsets.Length; pitchIndex++)
            {
                // Offsets are in degrees and clamped to −5..78. In the 7.1 degree example, the −24
                // offset gives −16.9, which is clamped to −5.
                float softenedPitch = Mathf.Clamp(
                    pitchRad * Mathf.Rad2Deg + _pitchOffsets[pitchIndex],
                    -5f,
                    78f) * Mathf.Deg2Rad;
                Vector3 candidate = direction * (Mathf.Cos(softenedPitch) * throwSpeed)
                                  + Vector3.up * (Mathf.Sin(softenedPitch) * throwSpeed)
                                  + moveVelocity;

                float miss = SimulateBounceDistance(origin, candidate, target, playerRoot, gravity, fuseSeconds);
                if (miss < bestMiss)
                {
                    bestMiss = miss;
                    best = candidate;
                }
            }
        }

        return new ThrowSetup
        {
            position = origin,
            // Applied as a continuous force over one 0.02 s fixed step, this yields the chosen velocity.
            velocity = best / 0.02f,
            nearThrow = false
        };
    }

    /// <summary>Simulates a bouncing sphere projectile and returns the squared distance of its end point to the target.</summary>
    private static float SimulateBounceDistance(
        Vector3 origin,
        Vector3 velocity,
        Vector3 target,
        Transform playerRoot,
        Vector3 gravity,
        float fuseSeconds)
    {
        // Clamping the fuse bounds the loop to between 7 and 150 steps of 0.04 s.
        float fuse = Mathf.Clamp(fuseSeconds, 0.25f, 6f);
        int steps = Mathf.CeilToInt(fuse / PhysicsDeltaSeconds);
        Vector3 position = origin;

        for (int step = 0; step < steps; step++)
        {
            // The last step is shortened to what remains of the fuse. For 0.25 s, steps 0 to 5 use
            // 0.04 and step 6 uses 0.01.
            float dt = Mathf.Min(PhysicsDeltaSeconds, fuse - step * PhysicsDeltaSeconds);
            Vector3 nextVelocity = velocity + gravity * dt;
            // Averaging the start and end velocities gives the exact displacement under constant
            // gravity.
            Vector3 segment = (velocity + nextVelocity) * (0.5f * dt);
            float distance = segment.magnitude;

            if (distance > 0.001f)
            {
                Vector3 direction = segment / distance;
                int hitCount = Physics.SphereCastNonAlloc(
                    position,
                    ProjectileRadius,
                    direction,
                    _trajectoryHits,
                    distance,
                    TrajectoryMask,
                    QueryTriggerInteraction.Ignore);

                int closestIndex = -1;
                float closestDistance = float.MaxValue;
                // The nearest hit wins, skipping colliders under playerRoot so the thrower's own
                // body does not end the arc.
                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit hit = _trajectoryHits[i];
                    if (hit.collider == null) continue;
                    if (playerRoot != null && hit.collider.transform.IsChildOf(playerRoot)) continue;
                    if (hit.distance >= closestDistance) continue;
                    closestDistance = hit.distance;
                    closestIndex = i;
                }

                if (closestIndex >= 0)
                {
                    RaycastHit hit = _trajectoryHits[closestIndex];
                    // Velocity advances only for the fraction of the step before contact. The loop
                    // then moves to the next step.
                    float travel = Mathf.Clamp01(hit.distance / distance);
                    velocity = velocity + gravity * (dt * travel);

                    Vector3 normalVelocity = Vector3.Project(velocity, hit.normal);
                    Vector3 tangentVelocity = velocity - normalVelocity;
                    // Material bounciness replaces the 0.38 default only above 0.05, and is held
                    // to 0.38–0.8.
                    float normalResponse = DefaultBounciness;
                    PhysicsMaterial material = hit.collider.sharedMaterial;
                    if (material != null && material.bounciness > 0.05f)
                        normalResponse = Mathf.Clamp(material.bounciness, DefaultBounciness, 0.8f);

                    // The normal part is reversed and damped while the sliding part keeps 82%.
                    // Example: landing on flat ground at (4, −10, 0) with no material gives (3.28,
                    // 3.8, 0).
                    velocity = tangentVelocity * TangentialSpeedRetention - normalVelocity * normalResponse;
                    // The 0.116 offset exceeds the 0.11 radius, so the next cast starts clear of
                    // the surface.
                    position = hit.point + hit.normal * ImpactSurfaceOffset;
                    continue;
                }
            }

            position += segment;
            velocity = nextVelocity;
        }

        return (position - target).sqrMagnitude;
    }

    private const float PhysicsDeltaSeconds = 0.04f;
    private const float ProjectileRadius = 0.11f;
    /// <summary>
    /// Clears bit 2, excluding Unity's built-in Ignore Raycast layer.
    /// </summary>
    private const int TrajectoryMask = ~(1 << 2);
    private const float DefaultBounciness = 0.38f;
    private const float TangentialSpeedRetention = 0.82f;
    private const float ImpactSurfaceOffset = 0.116f;

    private static readonly RaycastHit[] _trajectoryHits = new RaycastHit[32];
    private static readonly float[] _pitchOffsets = { -24f, -12f, 0f, 12f, 24f };
    private static readonly float[] _yawOffsets = { -30f, -15f, 0f, 15f, 30f };

    /// <summary>
    /// Checks the root first, then its children. A missing root or controller reads as standing
    /// still.
    /// </summary>
    private static float GetHorizontalMoveSpeed(Transform playerRoot)
    {
        if (playerRoot == null)
            return 0f;

        var pmc = playerRoot.GetComponent<PlayerMovementController>();
        if (pmc == null)
            pmc = playerRoot.GetComponentInChildren<PlayerMovementController>();
        if (pmc == null)
            return 0f;

        return pmc.GetHorizontalVelocity().magnitude;
    }

    public static void ApplyToRigidbody(Rigidbody rb, Vector3 velocity)
    {
        if (rb == null)
            return;

        // With mass 1 and zeroed velocity, ForceMode.Force changes velocity by the vector times
        // the fixed step, so 1000 becomes 20 at a 0.02 s step.
        rb.mass = 1f;
        rb.useGravity = true;
        rb.isKinematic = false;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.angularVelocity = Vector3.zero;
        rb.linearVelocity = Vector3.zero;
        rb.AddForce(velocity, ForceMode.Force);
    }
}

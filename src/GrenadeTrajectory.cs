/*
 * Gives a thrown grenade a fading trail tinted by its kind and plays a random GameManager ricochet
 * clip on each collision. Configure must be called to build the trail. StopTrailNow ends emission
 * and starts the countdown that Update checks before the component removes itself.
 */
using UnityEngine;

/// <summary>
/// Simple trail during flight, colored by grenade kind.
/// </summary>
public class GrenadeTrajectory : MonoBehaviour
{
    private const float TrailTimeSeconds = 1.15f;
    private const float FadeAfterCollisionSeconds = 0.35f;

    private TrailRenderer _trail;
    private bool _stopped;
    private float _collisionTime = -1f;
    private Rigidbody _rb;
    private GrenadeKind _kind = GrenadeKind.HE;

    /// <summary>Call before first FixedUpdate so trail matches explosion category.</summary>
    public void Configure(GrenadeKind kind)
    {
        _kind = kind;
        _rb = GetComponent<Rigidbody>();
        EnsureTrail();
    }

    private void EnsureTrail()
    {
        // Any LineRenderer left on the object is removed, so only the trail draws the path.
        var oldLine = GetComponent<LineRenderer>();
        if (oldLine != null)
            Destroy(oldLine);

        _trail = GetComponent<TrailRenderer>();
        if (_trail == null)
            _trail = gameObject.AddComponent<TrailRenderer>();

        // Trail points live 1.15 seconds, and the width narrows from 0.055 at the head to 0.012 at
        // the tail.
        _trail.time = TrailTimeSeconds;
        _trail.minVertexDistance = 0.05f;
        // Keeps the grenade object from being destroyed once the trail has no points left.
        _trail.autodestruct = false;
        _trail.emitting = true;
        _trail.numCornerVertices = 2;
        _trail.numCapVertices = 2;
        _trail.startWidth = 0.055f;
        _trail.endWidth = 0.012f;
        _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _trail.receiveShadows = false;

        var shader = Shader.Find("Sprites/Default");
        if (shader == null)
            shader = Shader.Find("Unlit/Color");
        // If neither shader is found, the trail keeps the material it already has.
        if (shader != null)
            _trail.material = new Material(shader);

        _trail.colorGradient = BuildTrailGradient(GrenadeUtil.GetTrajectoryColor(_kind));
    }

    /// <summary>
    /// One color runs the whole trail, while alpha falls from 0.95 at the newest point to 0 at the
    /// oldest.
    /// </summary>
    private static Gradient BuildTrailGradient(Color core)
    {
        var g = new Gradient();
        g.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(core, 0f),
                new GradientColorKey(core, 1f),
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0.95f, 0f),
                new GradientAlphaKey(0f, 1f),
            });
        return g;
    }

    private void OnCollisionEnter(Collision collision)
    {
        var gm = TallaFen.TS.Gameplay.GameManager.instance;
        if (gm != null && gm.GrenadeRicochetSounds != null && gm.GrenadeRicochetSounds.Length > 0)
        {
            // The clip plays at 0.45 volume at the grenade's position; nothing plays if
            // GameManager or its clip list is missing or empty.
            var clip = gm.GrenadeRicochetSounds[Random.Range(0, gm.GrenadeRicochetSounds.Length)];
            if (clip != null)
                AudioSource.PlayClipAtPoint(clip, transform.position, 0.45f);
        }
    }

    void Update()
    {
        // Nothing happens until StopTrailNow has run.
        if (!_stopped || _collisionTime < 0f)
            return;

        // Stay "alive" briefly after impact for optional FX; script is removed when grenade is destroyed.
        if (Time.time - _collisionTime >= FadeAfterCollisionSeconds + 1.15f)
            Destroy(this);
    }

    public void StopTrailNow()
    {
        _stopped = true;
        _collisionTime = Time.time;
        if (_trail != null)
            _trail.emitting = false;
    }

    private void OnDestroy()
    {
        // The TrailRenderer stays on the object after this component goes, so emission is switched
        // off to stop new points.
        if (_trail != null)
            _trail.emitting = false;
    }
}

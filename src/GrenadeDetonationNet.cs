/*
 * Relays grenade detonations through the server, plays their effects on receipt, and destroys
 * effect objects once their particles stop. BroadcastDetonation sends nothing while disconnected.
 * HandleIncoming first cleans up the matching local grenade by sync ID. It then plays the blast,
 * except on the thrower's own client when the serverAuthority flag is absent. GrenadeVfxLifetime
 * polls its child particle systems once per frame and destroys its GameObject when none is alive
 * or a time cap runs out.
 */
using System.Collections;
using Newtonsoft.Json.Linq;
using UnityEngine;
using TallaFen.TS;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;

/// <summary>
/// Server-relayed grenade detonation so all clients see VFX at the real blast position.
/// </summary>
public static class GrenadeDetonationNet
{
    public static void BroadcastDetonation(Vector3 pos, GrenadeKind kind, int throwerPhotonId, int weaponId, int syncId = 0, bool freezeSanta = false)
    {
        if (!MultiplayerNetwork.connected)
            return;
        MultiplayerNetwork.SendServerMessage(new JObject
        {
            ["type"] = "gn_grenade_detonate",
            ["kind"] = (int)kind,
            ["px"] = pos.x,
            ["py"] = pos.y,
            ["pz"] = pos.z,
            ["throwerPhotonId"] = throwerPhotonId,
            ["weaponId"] = weaponId,
            ["syncId"] = syncId,
            ["freezeSanta"] = freezeSanta
        });
    }

    public static void HandleIncoming(JObject msg)
    {
        if (msg == null)
            return;
        // Missing fields fall back to defaults: thrower 0, sync ID 0 (no grenade lookup), kind 0,
        // position zero and weapon ID -1.
        int p = msg["throwerPhotonId"]?.Value<int>() ?? 0;
        int syncId = msg["syncId"]?.Value<int>() ?? 0;
        if (syncId != 0 && ThrownGrenadeRegistry.TryGet(syncId, out var grenade) && grenade != null)
        {
            var obj = grenade.gameObject;
            var traj = obj != null ? obj.GetComponent<GrenadeTrajectory>() : null;
            if (obj != null)
                PlayerStats.CleanupGrenadeAfterDetonationPublic(obj, traj);
        }

        bool serverAuthority = msg["serverAuthority"]?.Value<bool>() ?? false;
        if (!serverAuthority && MultiplayerNetwork.player != null && MultiplayerNetwork.player.ID == p)
            return;
        // A freezeSanta flag applies a 2-second freeze before the effects play.
        if (msg["freezeSanta"]?.Value<bool>() == true)
            New2027MadSantaGameLogic.ApplySantaFreeze(2f);
        int kind = msg["kind"]?.Value<int>() ?? 0;
        float x = msg["px"]?.Value<float>() ?? 0f;
        float y = msg["py"]?.Value<float>() ?? 0f;
        float z = msg["pz"]?.Value<float>() ?? 0f;
        int wid = msg["weaponId"]?.Value<int>() ?? -1;
        PlayerStats.PlayGrenadeDetonationEffects(new Vector3(x, y, z), (GrenadeKind)kind, wid, p);
    }
}

/// <summary>Destroys grenade-related VFX after ParticleSystems finish (no fixed lifetime).</summary>
public class GrenadeVfxLifetime : MonoBehaviour
{
    public void Begin(float fallbackCapSec = 30f)
    {
        StartCoroutine(DestroyWhenParticlesFinished(fallbackCapSec));
    }

    IEnumerator DestroyWhenParticlesFinished(float fallbackCapSec)
    {
        var systems = GetComponentsInChildren<ParticleSystem>(true);
        // The cap is at least 0.5 seconds, so a tiny or negative fallback still gives the
        // particles time to start.
        float waitCap = Mathf.Max(0.5f, fallbackCapSec);
        float elapsed = 0f;
        while (elapsed < waitCap)
        {
            bool anyAlive = false;
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] != null && systems[i].IsAlive(false))
                {
                    anyAlive = true;
                    break;
                }
            }
            // The 0.35-second grace keeps systems that have not begun emitting in the first frames
            // from ending the wait at once.
            if (!anyAlive && elapsed > 0.35f)
                break;
            elapsed += Time.deltaTime;
            yield return null;
        }
        Destroy(gameObject);
    }
}

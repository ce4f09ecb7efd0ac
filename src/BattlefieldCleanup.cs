/*
 * Clears leftovers before a round warmup. Grenade effects are cleared on every call. Bullet holes,
 * thrown grenades, dead bodies and in-flight projectiles are cleared at most once per 0.35 s of
 * unscaled time, so a call that comes within 0.35 s of the last full clear does only the
 * grenade-effect step.
 */
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

/// <summary>
/// Removes leftover bodies and one-shot projectiles before a round warmup.
/// </summary>
public static class BattlefieldCleanup
{
    /// <summary>
    /// Starts far in the past so the first call always passes the 0.35 s check.
    /// </summary>
    private static float _lastClearUnscaledTime = -999f;

    public static void ClearBeforeRoundWarmup()
    {
        // Runs before the throttle check, so a repeated call inside the window still clears
        // grenade effects.
        PlayerStats.ClearRoundGrenadeEffects();

        // Unscaled time keeps the window moving while time scale is 0. Example: a clear at 10.0 s
        // makes a call at 10.2 s return here (0.2 < 0.35), while a call at 10.4 s clears again.
        float now = Time.unscaledTime;
        if (now - _lastClearUnscaledTime < 0.35f)
            return;

        _lastClearUnscaledTime = now;

        BulletHoleManager.Clear();
        ThrownGrenadeRegistry.DestroyAll();
        ClearDeadCorpses();
        ClearFlyingProjectiles();
    }

    private static void ClearDeadCorpses()
    {
        int deadBodyLayer = LayerMask.NameToLayer("DeadBody");
        PlayerStats[] stats = Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        foreach (PlayerStats ps in stats)
        {
            if (ps == null)
                continue;

            // A player counts as a corpse if it is flagged dead, has health at or below zero, or
            // sits on the DeadBody layer.
            bool isCorpse = !ps.isAlive || ps.PlayerHealth <= 0;
            bool onCorpseLayer = deadBodyLayer >= 0 && ps.gameObject.layer == deadBodyLayer;
            if (!isCorpse && !onCorpseLayer)
                continue;

            // Server-controlled bots keep their object; only their corpse visual is removed.
            if (ps.IsServerControlledBot)
            {
                ps.PlayerThirdPersonController?.ForceRemoveCorpseVisual();
                continue;
            }

            // Client bots lose their whole object rather than just the visual.
            if (ps.IsClientBot)
            {
                DestroyBotRoot(ps.gameObject);
                continue;
            }

            PlayerThirdPersonController controller = ps.PlayerThirdPersonController;
            if (controller != null)
                controller.ForceRemoveCorpseVisual();
        }
    }

    private static void DestroyBotRoot(GameObject go)
    {
        if (go == null)
            return;

        go.GetComponentInChildren<PlayerThirdPersonController>(true)?.ForceRemoveCorpseVisual();
        NetworkView view = go.GetComponent<NetworkView>();
        if (view != null)
        {
            // The master client destroys through the network layer. Other clients remove the
            // view's entry from networkObjects by viewID and then destroy the object locally.
            if (MultiplayerNetwork.isMasterClient)
                MultiplayerNetwork.Destroy(view);
            else
            {
                MultiplayerNetwork.networkObjects.Remove(view.viewID);
                Object.Destroy(go);
            }
        }
        else
            Object.Destroy(go);
    }

    private static void ClearFlyingProjectiles()
    {
        ProjectileBehaviour[] projectiles = Object.FindObjectsByType<ProjectileBehaviour>(FindObjectsSortMode.None);
        foreach (ProjectileBehaviour projectile in projectiles)
        {
            if (projectile == null)
                continue;

            NetworkView view = projectile.ProjectilePhotonView;
            if (view != null)
            {
                // Owned projectiles are destroyed through the network; projectiles owned by
                // others, or with no view, are only destroyed locally.
                if (view.isMine)
                    MultiplayerNetwork.Destroy(view);
                else
                    Object.Destroy(projectile.gameObject);
            }
            else
                Object.Destroy(projectile.gameObject);
        }
    }
}

using UnityEngine;

/// <summary>
/// Постановка персонажа на возможно неровный меш.
/// </summary>
public static class CharacterSpawnPlacement
{
    /// <summary>MinY CharacterController в мире при корневых локалах = groundY.</summary>
    public static float FeetYForGround(CharacterController cc, float groundY)
    {
        if (cc == null)
            return groundY;
        // Raises the root so the capsule bottom touches groundY, assuming unit scale. For example,
        // height 2 with center.y 0 puts the root 1 above ground.
        return groundY + (cc.height * 0.5f - cc.center.y);
    }

    public static void PlaceFeetOnGround(Transform root, CharacterController cc, Vector3 groundPoint)
    {
        if (root == null || cc == null)
            return;

        var ccCol = (Collider)cc;

        float feetY = FeetYForGround(cc, groundPoint.y);
        // The controller is disabled while the transform is moved and re-enabled afterwards.
        // SyncTransforms makes physics queries see the new position at once.
        ccCol.enabled = false;
        root.position = new Vector3(groundPoint.x, feetY, groundPoint.z);
        ccCol.enabled = true;
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Луч вниз только под CC, без движения по XZ.
    /// Опора, если на локальном лучу есть земля; иначе — не трогаем XZ.
    /// </summary>
    public static bool TrySnapXZToLocalGround(Transform root, CharacterController cc,
        float rayUp = 0.35f, float rayDown = 2.5f)
    {
        if (root == null || cc == null)
            return false;

        var p = root.position;
        var from = p + Vector3.up * rayUp;
        // The ray starts rayUp above the root so ground slightly above the feet is still hit. It
        // tests all layers and ignores triggers.
        if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, rayUp + rayDown, ~0,
                QueryTriggerInteraction.Ignore))
            return false;

        PlaceFeetOnGround(root, cc, hit.point);
        return true;
    }
}

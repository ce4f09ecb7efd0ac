/*
 * Keeps a shared set of finger ids whose touches must not turn the camera, where -1 blocks all
 * look input, mouse included. Blocking an id also tells the controls bridge to drop any
 * rotate-field capture held by that finger.
 */
using System.Collections.Generic;
using TallaFen.TS.UI;
using UnityEngine;

public static class MobileHudCameraLookBlocker
{
    private static readonly HashSet<int> BlockedFingerIds = new HashSet<int>();

    public static bool IsFingerBlocked(int fingerId)
    {
        return BlockedFingerIds.Contains(fingerId);
    }

    public static bool ShouldBlockLook(int fingerId)
    {
        // A stored -1 overrides everything and blocks every id, including negative ones.
        if (BlockedFingerIds.Contains(-1))
            return true;
        // Without -1 stored, negative ids are never blocked. With the set {3}, id 3 gives true,
        // while 2 and -1 give false.
        return fingerId >= 0 && IsFingerBlocked(fingerId);
    }

    /// <summary>fingerId = -1 → блокировать весь обзор (мышь).</summary>
    public static void BlockFinger(int fingerId)
    {
        // HashSet ignores duplicates, so one UnblockFinger call undoes any number of BlockFinger
        // calls for the same id.
        BlockedFingerIds.Add(fingerId);
        if (fingerId >= 0)
            ControlsSceneUIBridge.Instance?.ReleaseRotateFieldCapture(fingerId);
        else
        {
            ControlsSceneUIBridge.Instance?.ReleaseRotateFieldCapture(-1);
        }
    }

    public static void UnblockFinger(int fingerId)
    {
        BlockedFingerIds.Remove(fingerId);
    }

    public static void ClearAllFingers()
    {
        BlockedFingerIds.Clear();
    }

    public static bool IsScreenPointOverWeaponHud(Vector2 screenPos)
    {
        InGameUI ui = InGameUI.instance;
        return ui != null && ui.IsScreenPointOverWeaponHud(screenPos);
    }
}

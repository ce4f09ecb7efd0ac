/*
 * Static helpers that wipe per-account client state when the user logs out or switches accounts.
 * The full reset first records a logout for a positive previous user id. It then clears, in order,
 * menu state, the friends controller, pending realtime friend events, the active inventory with
 * its cache, friend statuses and the profile UI. The lighter reset repeats only the menu, friends
 * and status steps and leaves inventory and profile untouched.
 */
using UnityEngine;
using TallaFen.TS.Accounts;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;

/// <summary>
/// Полная очистка локального профиля и социальных данных при смене аккаунта.
/// </summary>
public static class AccountSessionReset
{
    public static void ClearAllLocalUserData()
    {
        int prevUserId = SessionManager.UserId;
        if (prevUserId > 0)
            GameRestarter.MarkLogout(prevUserId);

        Debug.Log("[AccountSessionReset] Очищаем локальные данные аккаунта...");

        Menu.Instance?.ClearAccountLocalState();

        // The controller is looked up three ways: the singleton, then a child of the menu, then
        // any object in the scene. The last two searches include inactive objects, so an inactive
        // controller is still cleared.
        FriendsController fc = FriendsController.Instance;
        if (fc == null && Menu.Instance != null)
            fc = Menu.Instance.GetComponentInChildren<FriendsController>(true);
        if (fc == null)
            fc = Object.FindAnyObjectByType<FriendsController>(FindObjectsInactive.Include);

        fc?.ClearForAccountSwitch();
        FriendsRealtimeBridge.ClearPendingEvents();

        Inventory inv = Inventory.GetActive();
        if (inv != null)
            inv.ClearInventoryAndCache();

        PlayerStatusManager.Instance?.ClearFriendsLocalState();

        ProfileManager pm = ProfileManager.Resolve();
        if (pm != null)
            pm.ResetUiAfterLogout();
    }

    /// <summary>
    /// Очистка локального состояния меню, друзей и статусов без сброса инвентаря и профиля.
    /// </summary>
    public static void ClearFriendsAndSocialLocalState()
    {
        Menu.Instance?.ClearAccountLocalState();

        FriendsController fc = FriendsController.Instance;
        if (fc == null)
            fc = Object.FindAnyObjectByType<FriendsController>(FindObjectsInactive.Include);
        
        fc?.ClearForAccountSwitch();
        FriendsRealtimeBridge.ClearPendingEvents();
        PlayerStatusManager.Instance?.ClearFriendsLocalState();
    }
}

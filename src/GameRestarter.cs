/*
 * Handles restarts tied to account changes. A logout stores the old user id in PlayerPrefs, and a
 * later login compares against it. A restart destroys the persistent singletons, clears the friend
 * event buffers and the skin cache, and rebuilds player status for the new account. There are two
 * paths: a full reload into the Loading scene after logout, and a coroutine that rebuilds state in
 * place.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Notifications;
using TallaFen.TS.Services;
using TallaFen.TS.UI;

/// <summary>
/// Единый перезапуск при смене/выходе аккаунта (logout маркер + перезапуск DDOL).
/// </summary>
public static class GameRestarter
{
    /// <summary>Запомнить аккаунт перед logout (тот же userId — перезапуск не нужен).</summary>
    public static void MarkLogout(int userId)
    {
        // Non-positive ids are not stored, so no restart is signalled for them.
        if (userId <= 0)
            return;

        PlayerPrefs.SetInt("AccountSwitch_LogoutUserId", userId);
        PlayerPrefs.Save();
        Debug.Log($"[GameRestarter] MarkLogout userId={userId}");
    }

    public static bool ShouldRestartAfterAccountSwitch(int newUserId)
    {
        int prev = PlayerPrefs.GetInt("AccountSwitch_LogoutUserId", 0);
        // With no stored marker the default 0 gives false. Example: stored 5 and new 7 gives true;
        // stored 5 and new 5 gives false.
        if (prev <= 0 || newUserId <= 0)
            return false;
        return prev != newUserId;
    }

    public static void ClearLogoutMarker()
    {
        if (!PlayerPrefs.HasKey("AccountSwitch_LogoutUserId"))
            return;
        PlayerPrefs.DeleteKey("AccountSwitch_LogoutUserId");
        PlayerPrefs.Save();
    }

    /// <summary>Logout из меню: полный перезапуск в Loading (меню не выходит сразу).</summary>
    public static void ReloadToLoadingAfterLogout()
    {
        Debug.Log("[GameRestarter] Полный перезапуск после logout → Loading");
        // Player status is told the account is now 0 before its object is destroyed, then the
        // Loading scene is loaded.
        LoadingScript.ResetForNewLoadingScene();
        PlayerStatusManager.Instance?.HandleAccountChanged(0);
        DestroyAllPersistentObjects();
        SceneManager.LoadScene("Loading");
    }

    /// <summary>
    /// Вызывается из Loading ПОСЛЕ полной загрузки MainMenu: уничтожает DDOL, загружает аккаунт.
    /// </summary>
    public static IEnumerator RestartPersistentStateBeforeMainMenu(int newUserId)
    {
        Debug.Log($"[GameRestarter] Перезапуск DDOL после смены аккаунта → userId={newUserId}");
        ClearLogoutMarker();
        // The marker is cleared first, so a later login check does not request this restart again.
        DestroyAllPersistentObjects();

        // Object.Destroy takes effect at the end of the frame. Waiting one frame lets the old
        // objects go before assets are unloaded and a fresh PlayerStatusManager is ensured.
        yield return null;
        yield return Resources.UnloadUnusedAssets();

        var ps = PlayerStatusManager.EnsureExists();
        if (newUserId > 0)
            ps.HandleAccountChanged(newUserId);
    }

    private static void DestroyAllPersistentObjects()
    {
        DestroyObject(PlayerStatusManager.Instance != null ? PlayerStatusManager.Instance.gameObject : null);
        DestroyObject(GameManager.instance != null ? GameManager.instance.gameObject : null);
        DestroyObject(Inventory.GetActive() != null ? Inventory.GetActive().gameObject : null);
        if (Menu.Instance != null)
            DestroyObject(Menu.Instance.gameObject);

        var multiplayer = Object.FindAnyObjectByType<MultiplayerHandler>();
        if (multiplayer != null)
            DestroyObject(multiplayer.gameObject);

        var push = Object.FindAnyObjectByType<LocalGamePushManager>();
        if (push != null)
            DestroyObject(push.gameObject);

        var deepLink = Object.FindAnyObjectByType<DeepLinkHandler>();
        if (deepLink != null)
            DestroyObject(deepLink.gameObject);

        FriendsRealtimeBridge.ClearPendingEvents();
        SkinPbrUtility.ClearGeneratedCache();
    }

    private static void DestroyObject(GameObject go)
    {
        if (go == null)
            return;
        Object.Destroy(go);
    }
}

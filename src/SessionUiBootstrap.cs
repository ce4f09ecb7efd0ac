using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using TallaFen.TS.Accounts;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;

/// <summary>
/// MainMenu scene is loaded in Single mode; Awake may run before the scene is active or before Menu placement exists.
/// </summary>
public static class SessionUiBootstrap
{
    public static void BootstrapMainMenuNow()
    {
        if (SceneManager.GetActiveScene().name != "MainMenu")
            return;

        // Audio listener must exist BEFORE main-menu music step.
        var psm = PlayerStatusManager.EnsureExists();
        psm.EnsureMenuAudioListener();
        psm.RestartMenuMusicIfNeeded();

        if (Menu.Instance != null)
        {
            Menu.Instance.SetMenuRootVisible(true);
            Menu.Instance.RestoreMenuHomeState();
        }
        else
        {
            Menu.SyncMenuVisibilityToActiveSceneIfPresent();
        }

        var profile = ProfileManager.Resolve();
        if (profile != null)
        {
            profile.RefreshForCurrentSession();
            profile.WireUiListeners();
        }

        if (MultiplayerNetwork.inRoom)
            MultiplayerNetwork.LeaveRoom();
    }

    public static IEnumerator BootstrapMainMenuAfterSceneActivation()
    {
        for (int i = 0; i < 3; i++)
            yield return null;

        BootstrapMainMenuNow();
    }
}

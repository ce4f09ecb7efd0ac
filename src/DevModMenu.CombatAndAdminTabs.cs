/*
 * Draws the Combat and Admin tabs of the dev menu window with Unity's immediate-mode GUI, so these
 * methods run on every GUI pass and clicks act in the same pass that draws the button. Each
 * section appears only when DevModAccess reports its feature key. Buttons hand work to
 * DevModMenuActions or to this class's own helpers. The killfeed section loads PNG icons from an
 * external folder, and the admin tab shows connection and room state and can copy it to the
 * clipboard.
 */
using UnityEngine;
using TallaFen.TS.Multiplayer;
using UnityEngine.SceneManagement;

public partial class DevModMenu : MultiplayerBehaviour
{
    private void DrawCombatTab()
    {
        // Column width is half the window minus 56 of padding, with a floor of 300: a width of 800
        // gives (800−56)·0.5 = 372, while 500 gives 222 and is raised to 300. Only the auto-spawn
        // toggle uses it.
        float cw = Mathf.Max(300f, (_windowRect.width - 56f) * 0.5f);
        GUILayoutOption colW = GUILayout.Width(cw);

        if (DevModAccess.HasFeature("spawn"))
            DrawCheckToggle("Авто-спавн при входе", () => DevAutoSpawn, v => DevAutoSpawn = v, colW);

        // --- Бомба (админ) ---
        if (DevModAccess.HasFeature("bomb_admin"))
        {
            GUILayout.Space(8f);
            GUILayout.Label("Бомба (dev, TDM/BM):", _labelStyle);
            DrawCheckToggle("Плентить в TDM / везде", () => DevBombInTdm, v => DevBombInTdm = v);
            DrawCheckToggle("Плент/дефьюз без зоны", () => DevBombAnywhere, v => DevBombAnywhere = v);
            if (GUILayout.Button("Установить C4 здесь", _btnStyle, GUILayout.Height(Scaled(48f))))
                DevModMenuActions.DevPlantBombHere();
            if (GUILayout.Button("Мгновенный взрыв C4", _btnStyle, GUILayout.Height(Scaled(48f))))
                DevModMenuActions.DevInstantExplodeBomb();
            if (GUILayout.Button("Мгновенный дефьюз C4", _btnStyle, GUILayout.Height(Scaled(48f))))
                DevModMenuActions.DevInstantDefuseBomb();
        }

        // --- Раунд фаза (BM mod) ---
        if (DevModAccess.HasFeature("bm_mod"))
        {
            GUILayout.Space(6f);
            GUILayout.Label("Модерация раунда (BM):", _labelStyle);
            // The setter stores the flag and also sends it through BmAdminFreezeAll, so the
            // checkbox shows the last value that was sent.
            DrawCheckToggle("Заморозить всех", () => BmAdminFreezeActive, v => { BmAdminFreezeActive = v; DevModMenuActions.BmAdminFreezeAll(v); });
            // Every BeginHorizontal needs its EndHorizontal in the same pass, or the IMGUI layout
            // breaks.
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Freeze фаза", _btnStyle, GUILayout.Height(Scaled(40f)))) DevModMenuActions.BmForceFreezePhase();
            if (GUILayout.Button("Active фаза", _btnStyle, GUILayout.Height(Scaled(40f)))) DevModMenuActions.BmForceActivePhase();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The same call adds or removes time: the sign of the argument decides which.
            if (GUILayout.Button("Раунд +30с", _btnStyle, GUILayout.Height(Scaled(40f)))) DevModMenuActions.BmAddPhaseTime(30);
            if (GUILayout.Button("Раунд −30с", _btnStyle, GUILayout.Height(Scaled(40f)))) DevModMenuActions.BmAddPhaseTime(-30);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("C4 +10с", _btnStyle, GUILayout.Height(Scaled(40f)))) DevModMenuActions.BmAddBombTime(10);
            if (GUILayout.Button("C4 −10с", _btnStyle, GUILayout.Height(Scaled(40f)))) DevModMenuActions.BmAddBombTime(-10);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Forcing a round goes through the generic SendDevAction with the action name and a
            // team string, "ct" or "t".
            if (GUILayout.Button("Раунд CT", _btnStyle, GUILayout.Height(Scaled(44f)))) DevModMenuActions.SendDevAction("bm_force_round", 0, 0, null, "ct", -1);
            if (GUILayout.Button("Раунд T", _btnStyle, GUILayout.Height(Scaled(44f)))) DevModMenuActions.SendDevAction("bm_force_round", 0, 0, null, "t", -1);
            if (GUILayout.Button("Конец матча", _btnStyle, GUILayout.Height(Scaled(44f)))) DevModMenuActions.SendDevAction("bm_end_match", 0, 0, null, null, -1);
            GUILayout.EndHorizontal();
        }

        // --- Локальная модель (требует spawn) ---
        if (DevModAccess.HasFeature("spawn"))
            DrawLocalModelSection();

        // This is called without a gate because the section checks its own feature key.
        DrawKillfeedIconSection();
    }

    private void DrawKillfeedIconSection()
    {
        if (!DevModAccess.HasFeature("killfeed_icon"))
            return;

        string hint = DevModExternalAssets.GetFolderHint();
        GUILayout.Space(8f);
        GUILayout.Label("Килфид — PNG с телефона (не Unity):", _labelStyle);
        GUILayout.Label("Папка:\n" + hint, _labelStyle);
        GUILayout.Label("• killfeed_icon.png — убийство\n• killfeed_headshot.png — в голову\n• killfeed_wallbang.png — прострел", _labelStyle);
        if (GUILayout.Button("Создать папку DevMod", _btnStyle, GUILayout.Height(Scaled(44f))))
            DevModExternalAssets.EnsureFolderExists();

        // The setter never writes UseCustomKillfeedIcon directly and changes state only through
        // SetCustomKillfeedIcon. Turning it off passes the current icon with false, and turning it
        // on is ignored when no icon has been loaded.
        DrawCheckToggle("Своя иконка убийства", () => UseCustomKillfeedIcon, v =>
        {
            if (!v) SetCustomKillfeedIcon(CustomKillfeedIcon, false);
            else if (CustomKillfeedIcon != null) SetCustomKillfeedIcon(CustomKillfeedIcon, true);
        });

        // The && short-circuits, so the file is read only in the pass where the button is clicked.
        // A successful load replaces the custom icon and turns it on. All three buttons feed the
        // same setter, so the last one loaded wins.
        if (GUILayout.Button("killfeed_icon", _btnStyle, GUILayout.Height(Scaled(44f)))
            && TryLoadKillfeedFromExternal("killfeed_icon", out Sprite icon))
            SetCustomKillfeedIcon(icon, true);
        if (GUILayout.Button("killfeed_headshot", _btnStyle, GUILayout.Height(Scaled(44f)))
            && TryLoadKillfeedFromExternal("killfeed_headshot", out Sprite head))
            SetCustomKillfeedIcon(head, true);
        if (GUILayout.Button("killfeed_wallbang", _btnStyle, GUILayout.Height(Scaled(44f)))
            && TryLoadKillfeedFromExternal("killfeed_wallbang", out Sprite wall))
            SetCustomKillfeedIcon(wall, true);

        // The hint depends only on whether an icon is loaded, not on whether the toggle is on.
        if (CustomKillfeedIcon != null)
            GUILayout.Label("✓ Иконка синхронизируется в комнату", _labelStyle);
        else
            GUILayout.Label("Положи PNG в папку выше и нажми кнопку", _labelStyle);
    }

    private void DrawAdminToolsTab()
    {
        if (!DevModAccess.HasFeature("admin_tools"))
            return;

        var psm = PlayerStatusManager.Instance;
        // Each status flag checks for null step by step, because the manager or its clients may be
        // missing and then the flag is simply false.
        bool wsOk = psm != null && psm.webSocketClient != null && psm.webSocketClient.IsReadyToSend;
        bool udpOk = psm != null && psm.gameServerClient != null && psm.gameServerClient.IsReadyToSend;
        // Both checks must hold before room.Name is read below.
        bool room = MultiplayerNetwork.inRoom && MultiplayerNetwork.room != null;

        GUILayout.Label("Безопасные инструменты администратора", _labelStyle);
        GUILayout.Label($"Уровень: {DevModAccess.AdminLevel} | Проверка доступа: {(DevModAccess.IsVerified ? "OK" : "нет")}", _labelStyle);
        GUILayout.Space(6f);
        GUILayout.Label("Состояние соединений", _labelStyle);
        GUILayout.Label("Social WS: " + (wsOk ? "подключён" : "нет"), _labelStyle);
        GUILayout.Label("Game UDP: " + (udpOk ? "подключён" : "нет"), _labelStyle);
        GUILayout.Label("Комната: " + (room ? MultiplayerNetwork.room.Name : "нет"), _labelStyle);
        GUILayout.Label("Сцена: " + SceneManager.GetActiveScene().name, _labelStyle);
        // With no status manager the ping shows as 0 instead of failing.
        GUILayout.Label($"Пинг: {(psm != null ? psm.GetMenuDisplayPingMs() : 0)} ms", _labelStyle);

        GUILayout.Space(8f);
        if (GUILayout.Button("Скопировать debug-информацию", _btnStyle, GUILayout.Height(Scaled(48f))))
        {
            // Builds one pipe-separated line from the same values shown above, using "none" for a
            // missing room so the text can be pasted as is.
            GUIUtility.systemCopyBuffer =
                $"TS debug | admin={DevModAccess.AdminLevel} | scene={SceneManager.GetActiveScene().name} | " +
                $"room={(room ? MultiplayerNetwork.room.Name : "none")} | social={wsOk} | game={udpOk} | " +
                $"ping={(psm != null ? psm.GetMenuDisplayPingMs() : 0)}";
        }

        // The label and the active style follow the current state, and a click flips it.
        if (GUILayout.Button(StreamerModeActive ? "Выключить режим стримера" : "Включить режим стримера",
            StreamerModeActive ? _tabActiveStyle : _btnStyle, GUILayout.Height(Scaled(48f))))
            StreamerModeActive = !StreamerModeActive;

        if (GUILayout.Button("Скрыть иконку DevMod до перезапуска", _btnStyle, GUILayout.Height(Scaled(48f))))
            HideMobileIconForSession();

        GUILayout.Space(8f);
        GUILayout.Label("Сброс локальных визуальных эффектов", _labelStyle);
        // Clears the local dev effects from this menu in one step.
        if (GUILayout.Button("Отключить локальные dev-эффекты", _btnStyle, GUILayout.Height(Scaled(48f))))
            ForceDisableAllCheats();
    }
}

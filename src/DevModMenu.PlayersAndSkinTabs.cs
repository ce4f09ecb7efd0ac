/*
 * Draws two tabs of the developer menu with Unity's immediate-mode GUI, so every method here runs
 * on each GUI pass and rebuilds its controls from fields shared across the partial class. The
 * players tab lists cached room players, keeps a selected index and sends feature-gated actions
 * through DevModMenuActions. The skin tab picks a target player, shows a searchable grant catalog
 * built from the active Inventory's skins array, and loads or removes that player's skins by
 * sending payloads. The answers to those payloads come back later through
 * HandleSkinInventoryResponse. Fields such as _selectedPlayerIdx, the _skinInventory* flags and
 * the _grantSkin* cache carry state between frames and between the two tabs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;

public partial class DevModMenu : MultiplayerBehaviour
{
    /// <summary>
    /// Lists room players as selectable buttons, then shows details and actions for the one at
    /// _selectedPlayerIdx; the selection made by a click is used further down in the same pass.
    /// </summary>
    private void DrawPlayersTab()
    {
        GUILayout.Label("Информация о комнате (только просмотр):", _labelStyle);
        List<RoomPlayerEntry> players = GetCachedRoomPlayers();

        for (int i = 0; i < players.Count; i++)
        {
            RoomPlayerEntry p = players[i];
            // Each title holds name, health, uid and a BOT or PVP tag, and the held weapon is
            // appended only when weaponName is not null.
            string title = string.Format("{0}  HP:{1}  uid:{2}  {3}", p.displayName, p.health, p.userId, p.isBot ? "BOT" : "PVP");
            if (p.weaponName != null) title += "  [" + p.weaponName + "]";
            // The highlight style is applied only when _tab is 3, so the same index can stay
            // stored without being highlighted on other tabs.
            if (GUILayout.Button(title, _tab == 3 && _selectedPlayerIdx == i ? _tabActiveStyle : _btnStyle, GUILayout.Height(40f))) _selectedPlayerIdx = i;
        }
        // Returning here is required before the clamp, because with zero players Mathf.Clamp(0, 0,
        // -1) yields -1 and players[-1] would throw.
        if (players.Count == 0) { GUILayout.Label("Нет игроков в комнате", _labelStyle); return; }
        // The list can shrink between frames, so a stale index is pulled back into range, for
        // example index 4 with three players becomes 2.
        _selectedPlayerIdx = Mathf.Clamp(_selectedPlayerIdx, 0, players.Count - 1);

        RoomPlayerEntry selected = players[_selectedPlayerIdx];
        GUILayout.Label(string.Format("Выбран: {0} | uid={1} | team={2}", selected.displayName, selected.userId, selected.team), _labelStyle);
        GUILayout.Label(string.Format("K/D/A: {0}/{1}/{2}  ping:{3}", selected.kills, selected.deaths, selected.assists, selected.ping), _labelStyle);

        // Kick and currency actions address the server by userId, so they are offered only for
        // non-bot entries with a positive uid.
        if (!selected.isBot && selected.userId > 0)
        {
            // Kick
            if (DevModAccess.HasFeature("kick") && GUILayout.Button("Кик с сервера (dev)", _btnStyle, GUILayout.Height(48f)))
            {
                DevModMenuActions.SendDevAction("kick_user", selected.userId);
            }

            if (DevModAccess.HasFeature("gold"))
            {
                if (GUILayout.Button("+1000G этому игроку", _btnStyle, GUILayout.Height(48f)))
                {
                    // Each pair of buttons reuses one action name and passes a negative amount to
                    // subtract, for example -1000 gold.
                    DevModMenuActions.SendDevAction("add_gold", selected.userId, 1000);
                }
                if (GUILayout.Button("-1000G этому игроку", _btnStyle, GUILayout.Height(48f)))
                {
                    DevModMenuActions.SendDevAction("add_gold", selected.userId, -1000);
                }
                if (GUILayout.Button("+100 R этому игроку", _btnStyle, GUILayout.Height(48f)))
                {
                    DevModMenuActions.SendDevAction("add_rubles", selected.userId, 100);
                }
                if (GUILayout.Button("-100 R этому игроку", _btnStyle, GUILayout.Height(48f)))
                {
                    DevModMenuActions.SendDevAction("add_rubles", selected.userId, -100);
                }
                if (GUILayout.Button("+500 XP этому игроку", _btnStyle, GUILayout.Height(48f)))
                {
                    DevModMenuActions.SendDevAction("add_xp", selected.userId, 500);
                }
                if (GUILayout.Button("-500 XP этому игроку", _btnStyle, GUILayout.Height(48f)))
                {
                    DevModMenuActions.SendDevAction("add_xp", selected.userId, -500);
                }
            }
        }

        // Teleport works on the entry's stats rather than its uid, so unlike the block above it is
        // not limited to registered players.
        if (DevModAccess.HasFeature("teleport"))
        {
            GUILayout.Space(8f);
            GUILayout.Label("Телепорт (через game-udp + локально):", _labelStyle);
            if (GUILayout.Button("▶ TP ко мне к игроку", _btnStyle, GUILayout.Height(52f)))
            {
                // The mode string passed here (goto, bring or swap) is the only difference between
                // the three teleport buttons.
                DevModMenuActions.TeleportToPlayerStats(selected.stats, "goto");
            }
            if (GUILayout.Button("◀ TP игрока ко мне", _btnStyle, GUILayout.Height(52f)))
            {
                DevModMenuActions.TeleportToPlayerStats(selected.stats, "bring");
            }
            if (GUILayout.Button("⇄ Swap позиции", _btnStyle, GUILayout.Height(52f)))
            {
                DevModMenuActions.TeleportToPlayerStats(selected.stats, "swap");
            }
        }

        // The block appears when either kill or spawn is allowed, and each button inside checks
        // its own feature again, so the flash button needs flash in addition to one of those two.
        if (DevModAccess.HasFeature("kill") || DevModAccess.HasFeature("spawn"))
        {
            GUILayout.Space(8f);
            GUILayout.Label("Спавн / килл (dev):", _labelStyle);
            DrawLocalModelSection();
            if (DevModAccess.HasFeature("spawn") && GUILayout.Button("▶ Заспавнить СЕБЯ", _btnStyle, GUILayout.Height(52f)))
            {
                DevModMenuActions.ForceSpawnSelf();
            }
            if (DevModAccess.HasFeature("kill") && GUILayout.Button("☠ Убить выбранного", _btnStyle, GUILayout.Height(52f)))
            {
                DevModMenuActions.ForceKillPlayer(selected.stats);
            }
            if (DevModAccess.HasFeature("flash") && GUILayout.Button("⚡ Flash-blind выбранного", _btnStyle, GUILayout.Height(52f)))
            {
                DevModMenuActions.ForceBlindPlayer(selected.stats, 5.5f, 0.95f);
            }
            if (DevModAccess.HasFeature("spawn") && GUILayout.Button("♻ Респawn выбранного", _btnStyle, GUILayout.Height(52f)))
            {
                DevModMenuActions.ForceRespawnPlayer(selected.stats);
            }
        }
    }

    /// <summary>
    /// Shows the target player's stored skins, with a load button and a two-step delete per row;
    /// the data arrives asynchronously through HandleSkinInventoryResponse.
    /// </summary>
    private void DrawTargetSkinInventory(RoomPlayerEntry target)
    {
        if (!DevModAccess.HasFeature("get_skin_inventory"))
            return;

        GUILayout.Space(8f);
        GUILayout.Label("ИНВЕНТАРЬ ИГРОКА", _labelStyle);

        // Inventory requests are keyed by userId, so bots and entries without a positive uid get
        // only an explanatory label.
        if (target.isBot || target.userId <= 0)
        {
            GUILayout.Label("Инвентарь доступен только для зарегистрированного игрока.", _labelStyle);
            return;
        }

        // When the target changes, all loaded data, status and any pending delete are dropped and
        // the new uid is stored, so this reset runs once per change and the new inventory is
        // fetched only when the button is pressed.
        if (_skinInventoryTargetUserId != target.userId)
        {
            GUILayout.Label("Нажми, чтобы загрузить инвентарь выбранного игрока.", _labelStyle);
            _skinInventoryLoaded = false;
            _skinInventoryLoading = false;
            _skinInventoryItems = null;
            _skinInventoryStatus = "";
            _skinInventoryTargetUserId = target.userId;
            _pendingSkinInventoryDeleteId = -1;
        }

        // The refresh button is hidden while a request is outstanding, which keeps a second
        // request from being sent before the answer arrives.
        if (!_skinInventoryLoading && GUILayout.Button("Обновить инвентарь", _btnStyle, GUILayout.Height(Scaled(46f))))
            RequestTargetSkinInventory(target.userId);
        if (_skinInventoryLoading)
            GUILayout.Label("Загрузка инвентаря…", _labelStyle);
        if (!string.IsNullOrEmpty(_skinInventoryStatus))
            GUILayout.Label(_skinInventoryStatus, _labelStyle);
        // Rows are drawn only after a successful load; a failed load leaves _skinInventoryItems
        // null and stops here after the status label.
        if (!_skinInventoryLoaded || _skinInventoryItems == null)
            return;

        if (_skinInventoryItems.Count == 0)
        {
            GUILayout.Label("В инвентаре нет скинов.", _labelStyle);
            return;
        }

        // The local catalog is used only to turn template ids into Skin objects for names and
        // icons; it may be null, and the rows still draw.
        Inventory inventory = Inventory.GetActive();
        foreach (JToken token in _skinInventoryItems)
        {
            if (!(token is JObject item))
                continue;
            // Missing fields fall back to 0 for the record id and -1 for the template, and -1
            // fails the bounds check below, so the row shows the unknown-skin name.
            int inventoryItemId = (int?)item["inventoryItemId"] ?? 0;
            int skinTemplateId = (int?)item["skinTemplateId"] ?? -1;
            bool equipped = (bool?)item["equipped"] == true;
            // The template id indexes inventory.skins directly, so an id outside 0..Length-1 or a
            // missing catalog gives a null skin rather than an exception.
            Skin skin = inventory?.skins != null
                && skinTemplateId >= 0
                && skinTemplateId < inventory.skins.Length
                ? inventory.skins[skinTemplateId]
                : null;
            string name = skin != null && !string.IsNullOrEmpty(skin.name)
                ? skin.name
                : string.Format("Неизвестный скин tpl={0}", skinTemplateId);

            GUILayout.BeginVertical(_panelStyle, GUILayout.MinHeight(Scaled(156f)));
            GUILayout.BeginHorizontal(GUILayout.MinHeight(Scaled(88f)));
            DrawTargetSkinInventoryIcon(skin);
            GUILayout.BeginVertical(GUILayout.ExpandHeight(true));
            GUILayout.Label(name + (equipped ? "  ·  надет" : ""), _labelStyle);
            GUILayout.Label(string.Format("tpl={0}  ·  запись={1}", skinTemplateId, inventoryItemId), _labelStyle);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(Scaled(8f));
            GUILayout.BeginHorizontal(GUILayout.Height(Scaled(54f)));
            // Inspect is offered only when the template resolved to a local Skin.
            if (skin != null && GUILayout.Button("Осмотр", _btnStyle, GUILayout.Width(Scaled(112f)), GUILayout.Height(Scaled(54f))))
                InspectController.ShowSkin(skinTemplateId);
            // Deletion needs two clicks: Delete stores this row's record id as pending, and only
            // the row whose id matches shows the confirm and cancel pair.
            if (_pendingSkinInventoryDeleteId == inventoryItemId)
            {
                if (GUILayout.Button("Подтвердить удаление", _tabActiveStyle, GUILayout.Width(Scaled(205f)), GUILayout.Height(Scaled(54f))))
                    RemoveTargetSkin(target.userId, inventoryItemId);
                if (GUILayout.Button("Отмена", _btnStyle, GUILayout.Width(Scaled(100f)), GUILayout.Height(Scaled(54f))))
                    _pendingSkinInventoryDeleteId = -1;
            }
            else if (GUILayout.Button("Удалить", _btnStyle, GUILayout.Width(Scaled(112f)), GUILayout.Height(Scaled(54f))))
                _pendingSkinInventoryDeleteId = inventoryItemId;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }
    }

    /// <summary>
    /// Reserves an 82-unit scaled square in the layout, draws a button-style frame and lets
    /// DrawGrantSkinIcon paint the skin inside it, which also runs when skin is null.
    /// </summary>
    private void DrawTargetSkinInventoryIcon(Skin skin)
    {
        Rect rect = GUILayoutUtility.GetRect(Scaled(82f), Scaled(82f), GUILayout.Width(Scaled(82f)), GUILayout.Height(Scaled(82f)));
        GUI.Box(rect, GUIContent.none, _btnStyle);
        DrawGrantSkinIcon(rect, skin);
    }

    /// <summary>
    /// The target uid is stored before sending, because HandleSkinInventoryResponse drops any
    /// answer whose targetUserId differs from it.
    /// </summary>
    private void RequestTargetSkinInventory(int targetUserId)
    {
        _skinInventoryTargetUserId = targetUserId;
        _skinInventoryLoading = true;
        _skinInventoryLoaded = false;
        _skinInventoryStatus = "";
        bool sent = DevModMenuActions.SendDevPayload("get_skin_inventory", new JObject
        {
            ["targetUserId"] = targetUserId,
        });
        // A failed send gets no answer, so the loading flag is cleared here; otherwise the refresh
        // button would stay hidden.
        if (!sent)
        {
            _skinInventoryLoading = false;
            _skinInventoryStatus = "Не удалось отправить запрос: Game UDP не подключён.";
        }
    }

    /// <summary>
    /// Loaded items are kept while the removal is in flight, so the list stays visible until the
    /// server answers.
    /// </summary>
    private void RemoveTargetSkin(int targetUserId, int inventoryItemId)
    {
        _skinInventoryLoading = true;
        _skinInventoryStatus = "";
        bool sent = DevModMenuActions.SendDevPayload("remove_skin", new JObject
        {
            ["targetUserId"] = targetUserId,
            ["inventoryItemId"] = inventoryItemId,
        });
        if (!sent)
        {
            _skinInventoryLoading = false;
            _skinInventoryStatus = "Не удалось отправить удаление: Game UDP не подключён.";
        }
    }

    /// <summary>
    /// Applies a server answer to the inventory view; any action other than get_skin_inventory is
    /// treated as a removal result.
    /// </summary>
    internal void HandleSkinInventoryResponse(JObject data, string action, bool ok)
    {
        int targetUserId = (int?)data["targetUserId"] ?? 0;
        // Answers for a player other than the current target are ignored, so a late reply cannot
        // overwrite a newer selection.
        if (targetUserId != _skinInventoryTargetUserId)
            return;
        _skinInventoryLoading = false;
        if (action == "get_skin_inventory")
        {
            _skinInventoryLoaded = ok;
            // A success whose items field is not a JArray leaves the list null, which hides the
            // rows and reports zero skins.
            _skinInventoryItems = ok ? data["items"] as JArray : null;
            _skinInventoryStatus = ok ? string.Format("Скинов: {0}", (_skinInventoryItems?.Count) ?? 0) : "Ошибка загрузки: " + (data["error"]?.ToString() ?? "unknown");
            return;
        }

        _pendingSkinInventoryDeleteId = -1;
        _skinInventoryStatus = ok ? "Скин удалён. Обновляю список…" : "Ошибка удаления: " + (data["error"]?.ToString() ?? "unknown");
        // After a successful removal the list is requested again, which sets the loading flag once
        // more until the fresh inventory arrives.
        if (ok) RequestTargetSkinInventory(targetUserId);
    }

    /// <summary>
    /// Builds the grant panel: recipient header, search field, weapon filter, sort toggle, then the
    /// preview and the grid of matching skins.
    /// </summary>
    private void DrawSkinGrantSection(RoomPlayerEntry target)
    {
        if (!DevModAccess.HasFeature("skin_grant"))
            return;

        GUILayout.Space(8f);
        Inventory inventory = Inventory.GetActive();
        // Without the active inventory's skins array there is no catalog to show, so the panel
        // stops with a hint.
        if (inventory?.skins == null)
        {
            GUILayout.Label("Каталог скинов недоступен. Открой инвентарь и повтори.", _labelStyle);
            return;
        }

        // Rebuilds the cached catalog only when its source arrays changed, so the per-frame cost
        // is normally just the reference checks.
        EnsureGrantSkinCatalog(inventory);
        GUILayout.BeginHorizontal(_panelStyle, GUILayout.MinHeight(Scaled(48f)));
        GUILayout.Label("ПОЛУЧАТЕЛЬ  " + target.displayName, _labelStyle, GUILayout.ExpandWidth(true));
        GUILayout.Label(target.userId > 0 ? string.Format("UID  {0}", target.userId) : "НЕ АККАУНТ", _toggleStateStyle, GUILayout.Width(Scaled(160f)));
        GUILayout.EndHorizontal();
        GUILayout.Space(Scaled(8f));

        string nextSearch = GUILayout.TextField(_skinGrantSearch, _btnStyle, GUILayout.Height(Scaled(46f)));
        // An ordinal comparison detects any edit; the applied search is nulled so the matches
        // count as stale, and the grid scrolls back to the top.
        if (!string.Equals(nextSearch, _skinGrantSearch, StringComparison.Ordinal))
        {
            _skinGrantSearch = nextSearch;
            _grantSkinAppliedSearch = null;
            _grantSkinGridScroll = Vector2.zero;
        }

        GUILayout.BeginHorizontal();
        DrawGrantSkinFilterButton("ВСЕ", 0);
        DrawGrantSkinFilterButton("НОЖИ", 1);
        DrawGrantSkinFilterButton("ОРУЖИЕ", 2);
        GUILayout.EndHorizontal();
        if (GUILayout.Button(_grantSkinRarestFirst ? "Сначала редкие" : "Сортировка: каталог", _btnStyle, GUILayout.Height(Scaled(40f))))
        {
            _grantSkinRarestFirst = !_grantSkinRarestFirst;
            // Toggling the sort also nulls the applied search, the same signal used when search
            // text or filter changes.
            _grantSkinAppliedSearch = null;
        }

        UpdateGrantSkinMatches();
        GUILayout.Label(
            string.Format("{0} СКИНОВ  ·  НАЖМИ НА КАРТОЧКУ ДЛЯ ВЫБОРА", _grantSkinMatches.Count),
            _skinMetaLabelStyle,
            GUILayout.Height(Scaled(26f))
        );

        // A grant needs a registered player and a selected template that indexes a non-null entry
        // of the current skins array.
        bool validTarget = !target.isBot && target.userId > 0;
        bool validSkin = _selectedGrantSkinTemplateId >= 0
            && _selectedGrantSkinTemplateId < inventory.skins.Length
            && inventory.skins[_selectedGrantSkinTemplateId] != null;

        // Mobile targets and windows narrower than 820 scaled units stack the preview above the
        // grid; wider windows place them side by side.
        if (IsMobileUiTarget() || _windowRect.width < Scaled(820f))
        {
            DrawSelectedGrantSkinPreview(target, inventory.skins, validSkin, validTarget, true);
            DrawGrantSkinGrid();
        }
        else
        {
            GUILayout.BeginHorizontal();
            DrawSelectedGrantSkinPreview(target, inventory.skins, validSkin, validTarget, false);
            GUILayout.BeginVertical();
            DrawGrantSkinGrid();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// Draws one weapon-class filter button; clicking the filter already active returns early, so
    /// the grid keeps its scroll position.
    /// </summary>
    private void DrawGrantSkinFilterButton(string label, int filter)
    {
        bool active = _grantSkinWeaponFilter == filter;
        GUIStyle style = active ? _tabActiveStyle : _btnStyle;
        if (GUILayout.Button(label, style, GUILayout.Height(Scaled(40f))))
        {
            if (_grantSkinWeaponFilter == filter) return;
            _grantSkinWeaponFilter = filter;
            _grantSkinAppliedSearch = null;
            _grantSkinGridScroll = Vector2.zero;
        }
    }

    /// <summary>
    /// Shows the selected skin with a grant button, in either a compact horizontal card or a tall
    /// side column.
    /// </summary>
    private void DrawSelectedGrantSkinPreview(RoomPlayerEntry target, Skin[] skins, bool validSkin, bool validTarget, bool compact)
    {
        if (compact)
        {
            GUILayout.BeginHorizontal(_panelStyle, GUILayout.MinHeight(Scaled(158f)));
            if (validSkin)
            {
                Skin skin = skins[_selectedGrantSkinTemplateId];
                float icon = Scaled(126f);
                Rect iconRect = GUILayoutUtility.GetRect(icon, icon, GUILayout.Width(icon), GUILayout.Height(icon));
                GUI.Box(iconRect, GUIContent.none, _skinCardStyle);
                DrawGrantSkinIcon(new Rect(iconRect.x + Scaled(5f), iconRect.y + Scaled(5f), iconRect.width - Scaled(10f), iconRect.height - Scaled(10f)), skin);

                GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
                GUILayout.Label(string.IsNullOrEmpty(skin.name) ? string.Format("Скин #{0}", _selectedGrantSkinTemplateId) : skin.name, _skinCardLabelStyle, GUILayout.ExpandWidth(true));
                GUILayout.Label(string.Format("{0} · {1}", GetGrantSkinWeaponName(skin), skin.rarity), _skinMetaLabelStyle, GUILayout.ExpandWidth(true));
                // In compact mode a pending grant for this player only hides the button, while the
                // tall layout shows a request-sent label instead.
                if (!validTarget)
                    GUILayout.Label("Выбери зарегистрированного игрока.", _skinMetaLabelStyle);
                else if (!_skinGrantPending || _skinGrantPendingUserId != target.userId)
                {
                    if (GUILayout.Button("ВЫДАТЬ СКИН", _tabActiveStyle, GUILayout.Height(Scaled(46f))))
                        SendSelectedSkinToPlayer(target);
                }
                GUILayout.EndVertical();
            }
            else
            {
                GUILayout.Label("ВЫБЕРИ СКИН", _skinCardLabelStyle);
                GUILayout.Label("Выбранный скин появится здесь.", _skinMetaLabelStyle);
            }
            GUILayout.EndHorizontal();
        }
        else
        {
            GUILayout.BeginVertical(_panelStyle, GUILayout.Width(Scaled(238f)), GUILayout.MinHeight(Scaled(500f)));
            GUILayout.Space(Scaled(8f));
            if (validSkin)
            {
                Skin skin = skins[_selectedGrantSkinTemplateId];
                Rect iconRect = GUILayoutUtility.GetRect(Scaled(190f), Scaled(190f), GUILayout.Width(Scaled(210f)), GUILayout.Height(Scaled(190f)));
                GUI.Box(iconRect, GUIContent.none, _skinCardStyle);
                DrawGrantSkinIcon(new Rect(iconRect.x + Scaled(8f), iconRect.y + Scaled(8f), iconRect.width - Scaled(16f), iconRect.height - Scaled(16f)), skin);
                GUILayout.Space(Scaled(8f));
                GUILayout.Label(string.IsNullOrEmpty(skin.name) ? string.Format("Скин #{0}", _selectedGrantSkinTemplateId) : skin.name, _skinCardLabelStyle, GUILayout.ExpandWidth(true));
                GUILayout.Label(GetGrantSkinWeaponName(skin), _skinMetaLabelStyle, GUILayout.ExpandWidth(true));
                GUILayout.Label(string.Format("{0}  ·  tpl {1}", skin.rarity, _selectedGrantSkinTemplateId), _skinMetaLabelStyle, GUILayout.ExpandWidth(true));
                GUILayout.FlexibleSpace();
                if (!validTarget)
                    GUILayout.Label("Выбери зарегистрированного игрока.", _skinMetaLabelStyle);
                else if (_skinGrantPending && _skinGrantPendingUserId == target.userId)
                    GUILayout.Label("Запрос отправлен…", _skinMetaLabelStyle);
                else if (GUILayout.Button("ВЫДАТЬ СКИН", _tabActiveStyle, GUILayout.Height(Scaled(CheckBoxSize))))
                    SendSelectedSkinToPlayer(target);
            }
            else
            {
                GUILayout.Label("ВЫБЕРИ СКИН", _skinCardLabelStyle);
                GUILayout.Label("Выбранный скин появится здесь.", _skinMetaLabelStyle);
                GUILayout.FlexibleSpace();
            }
            GUILayout.EndVertical();
        }

        // The grant status is drawn below both layouts, so the result of a grant stays visible
        // whichever layout is active.
        if (!string.IsNullOrEmpty(_skinGrantStatus))
            GUILayout.Label(_skinGrantStatus, _skinMetaLabelStyle);
    }

    /// <summary>
    /// Draws the skin admin tab: a grid of player buttons, then the grant section and the inventory
    /// section for the chosen player, each shown only if its feature is allowed.
    /// </summary>
    private void DrawSkinAdminTab()
    {
        bool canGrant = DevModAccess.HasFeature("skin_grant");
        bool canInventory = DevModAccess.HasFeature("get_skin_inventory");
        if (!canGrant && !canInventory)
        {
            GUILayout.Label("Уровню доступа недоступно управление скинами.", _labelStyle);
            return;
        }

        GUILayout.Label("SKIN STUDIO", _headerStyle);
        GUILayout.Label("Выбери игрока, найди скин и проверь предпросмотр перед выдачей.", _skinMetaLabelStyle);

        List<RoomPlayerEntry> players = GetCachedRoomPlayers();
        if (players.Count == 0)
        {
            GUILayout.Label("В комнате нет игроков.", _labelStyle);
            return;
        }

        // As in the players tab, the clamp comes after the empty check, because an empty list
        // would produce index -1.
        _selectedPlayerIdx = Mathf.Clamp(_selectedPlayerIdx, 0, players.Count - 1);
        // На телефоне карточки игроков шире: две кнопки на строку.
        int playersPerRow = IsMobileUiTarget() ? 2 : 3;
        // Players are laid out in rows, for example five players with three per row give rows
        // starting at 0 and 3, and the second row fills its third slot with flexible space.
        for (int row = 0; row < players.Count; row += playersPerRow)
        {
            GUILayout.BeginHorizontal();
            for (int column = 0; column < playersPerRow; column++)
            {
                int index = row + column;
                if (index >= players.Count)
                {
                    GUILayout.FlexibleSpace();
                    continue;
                }

                RoomPlayerEntry candidate = players[index];
                string buttonLabel = candidate.displayName + "\n" + (candidate.isBot ? "BOT" : $"UID {candidate.userId}");
                if (GUILayout.Button(buttonLabel, index == _selectedPlayerIdx ? _tabActiveStyle : _btnStyle, GUILayout.ExpandWidth(true), GUILayout.Height(Scaled(58f))))
                {
                    // Choosing a different player clears any pending grant and its status, so a
                    // message about one player is not shown under another.
                    if (_selectedPlayerIdx != index)
                    {
                        _selectedPlayerIdx = index;
                        _selectedSkinAdminTargetStats = candidate.stats;
                        _skinGrantPending = false;
                        _skinGrantPendingUserId = -1;
                        _skinGrantStatus = "";
                    }
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(Scaled(4f));
        }

        // The selection follows the stored stats object rather than the index, so if the list
        // reorders and that player moves from index 2 to 0, the index becomes 0.
        if (_selectedSkinAdminTargetStats != null)
        {
            int selectedGlobalIndex = -1;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].stats == _selectedSkinAdminTargetStats)
                {
                    selectedGlobalIndex = i;
                    break;
                }
            }
            // If the stored player has left the room, no match is found and the clamped index from
            // above is kept.
            if (selectedGlobalIndex >= 0)
                _selectedPlayerIdx = selectedGlobalIndex;
        }

        RoomPlayerEntry target = players[_selectedPlayerIdx];
        // Storing the stats of whoever is now selected keeps the reference current for the next
        // frame's lookup.
        _selectedSkinAdminTargetStats = target.stats;
        if (canGrant) DrawSkinGrantSection(target);
        if (canInventory) DrawTargetSkinInventory(target);
    }

    /// <summary>
    /// Rebuilds the grant catalog when the Inventory instance, its skins array or the game's weapon
    /// array is a different object than the one cached.
    /// </summary>
    private void EnsureGrantSkinCatalog(Inventory inventory)
    {
        Skin[] skins = inventory != null ? inventory.skins : null;
        Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
        // Каталог не должен молча остаться старым, если Inventory/GameManager
        // были пересозданы.
        if (_grantSkinSource == inventory
            && ReferenceEquals(_grantSkinSourceArray, skins)
            && ReferenceEquals(_grantWeaponSourceArray, weapons))
            return;
        // A rebuild clears the cached matches and the selected template, because template ids from
        // an older array may not refer to the same skins.
        _grantSkinSource = inventory;
        _grantSkinSourceArray = skins;
        _grantWeaponSourceArray = weapons;
        _grantSkinCatalog.Clear();
        _grantSkinMatches.Clear();
        _grantSkinAppliedSearch = null;
        _selectedGrantSkinTemplateId = -1;
        if (skins == null)
            return;

        // The array index becomes the template id stored in each entry, and null slots are
        // skipped, so catalog positions can differ from template ids.
        for (int i = 0; i < skins.Length; i++)
        {
            Skin skin = skins[i];
            if (skin != null)
                _grantSkinCatalog.Add(new GrantSkinEntry(i, skin, GetGrantSkinWeaponName(skin), GetGrantSkinWeaponClass(skin)));
        }
    }
}

/*
 * Draws several tabs of an in-game developer menu with Unity IMGUI and keeps the state behind
 * them. UpdateGrantSkinMatches turns _grantSkinCatalog into _grantSkinMatches, a list of catalog
 * indices. DrawGrantSkinGrid draws only the visible rows of that list and sets
 * _selectedGrantSkinTemplateId. SendSelectedSkinToPlayer sends that template as an "add_skin"
 * action, and HandleSkinGrantResponse later matches the server's reply by user id. The chat,
 * economy, drop and stalker tabs hide themselves or single buttons through
 * DevModAccess.HasFeature, while some toggle setters check DevModAccess.Gate again. Room-player
 * rows are rebuilt from live PlayerStats at most every quarter second.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using UnityEngine;

public partial class DevModMenu : MultiplayerBehaviour
{
    /// <summary>
    /// Rebuilds _grantSkinMatches as indices into _grantSkinCatalog, so the grid never copies
    /// entries. The early return compares only the trimmed query with the last applied one. A
    /// change to the weapon filter or the sort flag therefore shows up only once
    /// _grantSkinAppliedSearch no longer equals the query.
    /// </summary>
    private void UpdateGrantSkinMatches()
    {
        string query = _skinGrantSearch.Trim();
        if (string.Equals(query, _grantSkinAppliedSearch, StringComparison.Ordinal))
            return;

        _grantSkinAppliedSearch = query;
        _grantSkinMatches.Clear();
        for (int i = 0; i < _grantSkinCatalog.Count; i++)
        {
            GrantSkinEntry entry = _grantSkinCatalog[i];
            // Filter 1 keeps only knife entries. Filter 2, below, keeps knives and entries whose
            // class resolved to Unknown. Any other value keeps every class.
            if (_grantSkinWeaponFilter == 1 && entry.WeaponClass != WeaponClass.Knife)
                continue;
            if (_grantSkinWeaponFilter == 2 &&
                entry.WeaponClass != WeaponClass.Knife &&
                entry.WeaponClass != WeaponClass.Unknown)
                continue;
            // An empty query matches everything; otherwise the query must appear somewhere in
            // SearchText, ignoring case.
            if (query.Length > 0 &&
                entry.SearchText.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            _grantSkinMatches.Add(i);
        }

        if (_grantSkinRarestFirst)
        {
            // Sorts by rarity rank, highest first, with b compared to a. Ties fall back to
            // ascending TemplateId so the order stays stable from one rebuild to the next. For
            // example, Legendary (rank 5) sorts before Arkane (rank 4).
            _grantSkinMatches.Sort((left, right) =>
            {
                GrantSkinEntry a = _grantSkinCatalog[left];
                GrantSkinEntry b = _grantSkinCatalog[right];
                int rarity = GetGrantSkinRarityOrder(b.Skin.rarity).CompareTo(
                    GetGrantSkinRarityOrder(a.Skin.rarity));
                return rarity != 0 ? rarity : a.TemplateId.CompareTo(b.TemplateId);
            });
        }

        // Drops a selection the new filter has hidden, so the send button cannot act on a card the
        // user can no longer see.
        if (_selectedGrantSkinTemplateId >= 0)
        {
            bool stillVisible = false;
            for (int i = 0; i < _grantSkinMatches.Count; i++)
            {
                if (_grantSkinCatalog[_grantSkinMatches[i]].TemplateId == _selectedGrantSkinTemplateId)
                {
                    stillVisible = true;
                    break;
                }
            }
            if (!stillVisible)
                _selectedGrantSkinTemplateId = -1;
        }
    }

    private void DrawGrantSkinGrid()
    {
        // The grid is virtualized: the content rect is sized for every row so the scroll range is
        // correct, but only rows overlapping the viewport are drawn.
        float areaHeight = Scaled(500f);
        Rect viewport = GUILayoutUtility.GetRect(1f, areaHeight,
            GUILayout.ExpandWidth(true), GUILayout.Height(areaHeight));
        float cardHeight = Scaled(156f);
        float gap = Scaled(8f);
        // Fits as many minimum-width cards as the width allows, counting one gap fewer than cards.
        // Example with Scaled returning its input unchanged: width 616 gives (600 + 8) / (146 + 8)
        // = 3.94, so 3 columns. Max(1, …) keeps at least one column on a narrow window.
        int columns = Mathf.Max(1, Mathf.FloorToInt((viewport.width - 16f + gap) / (Scaled(146f) + gap)));
        // The leftover width is shared among the columns. In the example, (600 - 16) / 3 gives
        // cards about 194.7 wide.
        float cardWidth = (viewport.width - 16f - gap * (columns - 1)) / columns;
        // Integer ceiling division, so a partial last row still counts: 10 matches in 3 columns
        // give 4 rows.
        int rows = (_grantSkinMatches.Count + columns - 1) / columns;
        Rect content = new Rect(0f, 0f, viewport.width - 16f, Mathf.Max(viewport.height, rows * (cardHeight + gap) + 8f));
        _grantSkinGridScroll = GUI.BeginScrollView(viewport, _grantSkinGridScroll, content);

        // Row pitch is card height plus gap. With a pitch of 164, scroll 400 and height 500, rows
        // 2 through 6 are drawn. The +1 adds a spare row so a partly scrolled row at the bottom is
        // not cut off.
        int firstVisibleRow = Mathf.Max(0, Mathf.FloorToInt(_grantSkinGridScroll.y / (cardHeight + gap)));
        int lastVisibleRow = Mathf.Min(rows, Mathf.CeilToInt((_grantSkinGridScroll.y + viewport.height) / (cardHeight + gap)) + 1);
        for (int row = firstVisibleRow; row < lastVisibleRow; row++)
        for (int col = 0; col < columns; col++)
        {
            int matchIndex = row * columns + col;
            // The last row may be partly filled; break leaves only that row's inner loop.
            if (matchIndex >= _grantSkinMatches.Count)
                break;

            GrantSkinEntry entry = _grantSkinCatalog[_grantSkinMatches[matchIndex]];
            Rect cardRect = new Rect(8f + col * (cardWidth + gap), 8f + row * (cardHeight + gap), cardWidth, cardHeight);
            GUIStyle cardStyle = entry.TemplateId == _selectedGrantSkinTemplateId
                ? _tabActiveStyle
                : _skinCardStyle;
            // The button covers the whole card and is drawn before the icon and labels, so it
            // paints the background and takes the click. The content drawn on top does not block
            // it.
            if (GUI.Button(cardRect, GUIContent.none, cardStyle))
                _selectedGrantSkinTemplateId = entry.TemplateId;

            Rect iconRect = new Rect(cardRect.x + Scaled(8f), cardRect.y + Scaled(7f),
                cardRect.width - Scaled(16f), Scaled(102f));
            DrawGrantSkinIcon(iconRect, entry.Skin);

            Rect nameRect = new Rect(cardRect.x + Scaled(5f), iconRect.yMax + Scaled(2f),
                cardRect.width - Scaled(10f), Scaled(25f));
            // Unnamed skins fall back to a label built from the template id.
            string name = string.IsNullOrEmpty(entry.Skin.name)
                ? $"Скин #{entry.TemplateId}" : entry.Skin.name;
            GUI.Label(nameRect, name, _skinCardLabelStyle);

            Rect weaponRect = new Rect(cardRect.x + Scaled(5f), nameRect.yMax,
                cardRect.width - Scaled(10f), Scaled(18f));
            GUI.Label(weaponRect, entry.WeaponName, _skinMetaLabelStyle);
        }
        GUI.EndScrollView();
    }

    private void DrawGrantSkinIcon(Rect rect, Skin skin)
    {
        // Skins without a sprite or texture leave the icon area empty instead of failing.
        if (skin?.icon == null || skin.icon.texture == null)
            return;

        // Skin asset icons are often atlas sub-sprites. Respect the sprite rect
        // so unrelated atlas pixels cannot appear inside the card.
        Rect source = skin.icon.textureRect;
        // Turns the sprite's pixel rect into 0–1 texture coordinates. Example: a 128×128 sprite at
        // x=256, y=0 in a 1024×1024 texture gives uv (0.25, 0, 0.125, 0.125).
        Rect uv = new Rect(
            source.x / skin.icon.texture.width,
            source.y / skin.icon.texture.height,
            source.width / skin.icon.texture.width,
            source.height / skin.icon.texture.height);
        GUI.DrawTextureWithTexCoords(rect, skin.icon.texture, uv, true);
    }

    /// <summary>
    /// weapoID is used directly as an index into GameManager's AllGameWeapons. A null skin, a
    /// missing manager, an out-of-range id or an empty weapon name each fall back to generic text.
    /// </summary>
    private static string GetGrantSkinWeaponName(Skin skin)
    {
        if (skin == null)
            return "Оружие";

        Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
        int weaponId = skin.weapoID;
        if (weapons != null && weaponId >= 0 && weaponId < weapons.Length &&
            weapons[weaponId] != null && !string.IsNullOrEmpty(weapons[weaponId].WeaponName))
            return weapons[weaponId].WeaponName;

        return $"Оружие #{weaponId}";
    }

    /// <summary>
    /// Returns Unknown whenever the weapon cannot be resolved. The grid's filter 2 keeps such
    /// entries alongside knives.
    /// </summary>
    private static WeaponClass GetGrantSkinWeaponClass(Skin skin)
    {
        Weapon[] weapons = GameManager.instance != null ? GameManager.instance.AllGameWeapons : null;
        int weaponId = skin != null ? skin.weapoID : -1;
        if (weapons == null || weaponId < 0 || weaponId >= weapons.Length || weapons[weaponId] == null)
            return WeaponClass.Unknown;

        return weapons[weaponId].WeaponType;
    }

    /// <summary>
    /// Legendary and Arkane get fixed ranks 5 and 4. Every other rarity uses its enum integer, so
    /// its place relative to these two depends on that value.
    /// </summary>
    private static int GetGrantSkinRarityOrder(Rarity rarity)
    {
        if (rarity == Rarity.Legendary)
            return 5;
        if (rarity == Rarity.Arkane)
            return 4;
        return (int)rarity;
    }

    private void SendSelectedSkinToPlayer(RoomPlayerEntry target)
    {
        // Bots, players without a positive user id (the room list uses 0 when none is known) and
        // an empty selection are skipped without a status message.
        if (target.isBot || target.userId <= 0 || _selectedGrantSkinTemplateId < 0)
            return;

        bool sent = DevModMenuActions.SendDevAction(
            "add_skin", target.userId, 0, null, null, _selectedGrantSkinTemplateId);
        // SendDevAction returning false means nothing went out, so the pending state is left alone
        // and only the status text changes.
        if (!sent)
        {
            _skinGrantStatus = "Не удалось отправить запрос: Game UDP не подключён.";
            return;
        }

        // Remembers which user the request was for, because HandleSkinGrantResponse ignores
        // replies for any other user.
        _skinGrantPending = true;
        _skinGrantPendingUserId = target.userId;
        _skinGrantStatus = "Запрос отправлен…";
    }

    /// <summary>
    /// Handles the server's reply to an add_skin request. A missing targetUserId reads as 0. A
    /// reply for a different user returns early and keeps _skinGrantPending set.
    /// </summary>
    internal void HandleSkinGrantResponse(JObject data, bool ok)
    {
        if (data == null)
            return;

        int target = (int?)data["targetUserId"] ?? 0;
        if (target != _skinGrantPendingUserId)
            return;

        _skinGrantPending = false;
        if (!ok)
        {
            // A failed reply without an "error" field falls back to a generic server-error text.
            string error = data["error"]?.ToString() ?? "ошибка сервера";
            _skinGrantStatus = $"Не удалось выдать скин: {error}";
            return;
        }

        // A reply without "alreadyOwned" is treated as a fresh grant.
        bool alreadyOwned = (bool?)data["alreadyOwned"] ?? false;
        _skinGrantStatus = alreadyOwned
            ? "У игрока уже есть этот скин."
            : "Скин успешно выдан!";
    }

    private void DrawChatTab()
    {
        // The appearance section is drawn even when room chat is not allowed; only the sending
        // controls below depend on the "room_chat" feature.
        DrawAppearanceSection();
        if (!DevModAccess.HasFeature("room_chat"))
        {
            GUILayout.Space(8f);
            GUILayout.Label("Отправка сообщений в комнату недоступна для вашего уровня.", _labelStyle);
            return;
        }
        GUILayout.Space(8f);
        GUILayout.Label("Чат комнаты (game-udp → все в матче):", _labelStyle);
        _chatInput = GUILayout.TextField(_chatInput, _btnStyle, GUILayout.Height(56f));
        if (Event.current.type == EventType.Repaint || GUI.changed)
            MarkConfigDirty();

        GUILayout.Label("Стиль текста:", _labelStyle);
        GUILayout.BeginHorizontal();
        // The four style buttons share one pattern: the active style shows a bullet and the active
        // look, and a click stores the style string and marks the config dirty so it is saved.
        if (GUILayout.Button(_chatStyle == "normal" ? "● Обычный" : "Обычный",
                _tab == 4 && _chatStyle == "normal" ? _tabActiveStyle : _btnStyle, GUILayout.Height(44f)))
        {
            _chatStyle = "normal";
            MarkConfigDirty();
        }
        if (GUILayout.Button(_chatStyle == "rainbow" ? "● Радуга" : "Радуга",
                _chatStyle == "rainbow" ? _tabActiveStyle : _btnStyle, GUILayout.Height(44f)))
        {
            _chatStyle = "rainbow";
            MarkConfigDirty();
        }
        if (GUILayout.Button(_chatStyle == "gold" ? "● Золото" : "Золото",
                _chatStyle == "gold" ? _tabActiveStyle : _btnStyle, GUILayout.Height(44f)))
        {
            _chatStyle = "gold";
            MarkConfigDirty();
        }
        if (GUILayout.Button(_chatStyle == "red" ? "● Красный" : "Красный",
                _chatStyle == "red" ? _tabActiveStyle : _btnStyle, GUILayout.Height(44f)))
        {
            _chatStyle = "red";
            MarkConfigDirty();
        }
        GUILayout.EndHorizontal();

        // Sending as system replaces the chosen style with "system" when the message goes out; the
        // stored _chatStyle is kept.
        DrawCheckToggle("От лица [СИСТЕМА]", () => _chatAsSystem, v => _chatAsSystem = v);
        DrawCheckToggle("Спам в чат", () => _chatSpamActive, v => _chatSpamActive = v);
        GUILayout.Label($"Интервал спама: {_chatSpamInterval:0.0} сек", _labelStyle);
        // The spam interval is limited to 0.4–5 seconds by the slider range.
        _chatSpamInterval = DrawBigSlider("Интервал", _chatSpamInterval, 0.4f, 5f, "0.0");

        // Sends the typed text once, apart from the spam toggle above.
        if (GUILayout.Button("Отправить в чат комнаты", _btnStyle, GUILayout.Height(56f)))
            DevModMenuActions.SendRoomChat(_chatInput,
                _chatAsSystem ? "system" : _chatStyle,
                _chatAsSystem);

        GUILayout.Space(8f);
        GUILayout.Label("Быстрые сообщения:", _labelStyle);
        // Preset messages ignore the text field and the selected style.
        if (GUILayout.Button("Система: матч приостановлен", _btnStyle, GUILayout.Height(48f)))
            DevModMenuActions.SendRoomChat("Матч приостановлен администратором.", "system", true);
        if (GUILayout.Button("Радуга: GG WP", _btnStyle, GUILayout.Height(48f)))
            DevModMenuActions.SendRoomChat("GG WP!", "rainbow", false);
        if (GUILayout.Button("Золото: DEV ONLINE", _btnStyle, GUILayout.Height(48f)))
            DevModMenuActions.SendRoomChat("DEV ADMIN ONLINE", "gold", false);
    }

    private void DrawEconomyTab()
    {
        // The whole tab is hidden without the "gold" feature. The toggle setters call Gate("gold")
        // again, so a refused check leaves the flag unchanged.
        if (!DevModAccess.HasFeature("gold"))
            return;

        DrawCheckToggle("Беск. голда (локально + сервер)", () => InfiniteGold, v =>
        {
            if (DevModAccess.Gate("gold")) InfiniteGold = v;
        });
        DrawCheckToggle("Беск. деньги в buy-меню (BM)", () => InfiniteMatchMoney, v =>
        {
            if (DevModAccess.Gate("gold")) InfiniteMatchMoney = v;
        });
        GUILayout.Label("Сумма (для кнопок ниже):", _labelStyle);
        _goldInput = GUILayout.TextField(_goldInput, _btnStyle, GUILayout.Height(44f));
        if (Event.current.type == EventType.Repaint || GUI.changed)
            MarkConfigDirty();
        // The preset 1000 is overwritten by TryParse, so the guard below restores it for text that
        // is not a number and for zero or negative amounts. The buttons therefore always move by a
        // positive amount in the labelled direction.
        int amt = 1000;
        if (!int.TryParse(_goldInput, out amt) || amt <= 0)
            amt = 1000;

        GUILayout.Label("Себе:", _labelStyle);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button($"+{amt} G", _btnStyle, GUILayout.Height(44f)))
            DevModMenuActions.ApplyLocalGoldDelta(amt);
        if (GUILayout.Button($"-{amt} G", _btnStyle, GUILayout.Height(44f)))
            DevModMenuActions.ApplyLocalGoldDelta(-amt);
        if (GUILayout.Button($"+{amt} R", _btnStyle, GUILayout.Height(44f)))
            DevModMenuActions.ApplyLocalRublesDelta(amt);
        if (GUILayout.Button($"-{amt} R", _btnStyle, GUILayout.Height(44f)))
            DevModMenuActions.ApplyLocalRublesDelta(-amt);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button($"+{amt} XP", _btnStyle, GUILayout.Height(44f)))
            DevModMenuActions.ApplyLocalXpDelta(amt);
        if (GUILayout.Button($"-{amt} XP", _btnStyle, GUILayout.Height(44f)))
            DevModMenuActions.ApplyLocalXpDelta(-amt);
        GUILayout.EndHorizontal();
    }

    private void DrawDropBombTab()
    {
        if (!DevModAccess.HasFeature("drop"))
            return;

        // Both toggles check Gate("drop") inside their setters, so a refused check leaves the
        // value as it was. The list-drop toggle below has no such check.
        DrawCheckToggle("Дроп везде (обход блоков подбора)", () => ForceDropAnywhere, v =>
        {
            if (DevModAccess.Gate("drop")) ForceDropAnywhere = v;
        });
        DrawCheckToggle("Авто-спам дроп оружия", () => KeepInventoryOnDrop, v =>
        {
            if (DevModAccess.Gate("drop")) KeepInventoryOnDrop = v;
        });
        DrawCheckToggle("Дроп из списка (оружие+скин)", () => _spamDropFromList, v => _spamDropFromList = v);

        // DropEquippedOnce runs every frame and receives whether the button was clicked in this
        // frame.
        DropEquippedOnce(GUILayout.Button("Дроп текущего оружия", _btnStyle, GUILayout.Height(44f)));

        // Each bomb button is drawn only when its own feature is granted; && stops the button from
        // being laid out otherwise.
        if (DevModAccess.HasFeature("fast_plant") &&
            GUILayout.Button("Быстрая установка C4", _btnStyle, GUILayout.Height(44f)))
            DevModMenuActions.FastPlantBomb();
        if (DevModAccess.HasFeature("fast_defuse") &&
            GUILayout.Button("Быстрый дефуз", _btnStyle, GUILayout.Height(44f)))
            DevModMenuActions.FastDefuseBomb();

        GUILayout.Label("Список оружия (скролл):", _labelStyle);
        DrawWeaponDropList();
    }

    /// <summary>
    /// A weapon id here is its index in AllGameWeapons, and a skin template id is its index in
    /// Inventory.skins. Both drop actions and the self-grant pass these indices on.
    /// </summary>
    private void DrawWeaponDropList()
    {
        GameManager gm = GameManager.instance;
        if (gm?.AllGameWeapons == null)
        {
            GUILayout.Label("AllGameWeapons недоступен", _labelStyle);
            return;
        }

        for (int i = 0; i < gm.AllGameWeapons.Length; i++)
        {
            Weapon w = gm.AllGameWeapons[i];
            if (w == null)
                continue;
            bool isK = w.WeaponType == WeaponClass.Knife;
            bool sel = _selectedDropWeaponId == i;
            if (GUILayout.Button(isK
                    ? $"[{i}] {w.WeaponName} (НОЖ)"
                    : $"[{i}] {w.WeaponName} ({w.WeaponType})",
                sel ? _tabActiveStyle : _btnStyle, GUILayout.Height(40f)))
            {
                // Choosing another weapon clears the skin choice, because skins are listed per
                // weapon and the old one may not fit.
                _selectedDropWeaponId = i;
                _selectedDropSkinTemplateId = -1;
            }
        }

        if (_selectedDropWeaponId < 0)
            return;

        Weapon selW = gm.AllGameWeapons[_selectedDropWeaponId];
        GUILayout.Label($"Выбрано: {selW.WeaponName} (id={_selectedDropWeaponId})", _labelStyle);
        GUILayout.Label("Скины (все из игры, Inventory.skins):", _labelStyle);

        if (GUILayout.Button("Без скина", _btnStyle, GUILayout.Height(BigSliderHeight)))
            _selectedDropSkinTemplateId = -1;

        Inventory inv = Inventory.GetActive();
        if (inv?.skins != null)
        {
            for (int i = 0; i < inv.skins.Length; i++)
            {
                Skin sk = inv.skins[i];
                // Only skins whose weapoID equals the selected weapon index are offered.
                if (sk == null || sk.weapoID != _selectedDropWeaponId)
                    continue;
                bool sel = _selectedDropSkinTemplateId == i;
                string sn = string.IsNullOrEmpty(sk.name) ? $"Skin #{i}" : sk.name;
                if (GUILayout.Button($"{sn} (tpl={i})",
                    sel ? _tabActiveStyle : _btnStyle, GUILayout.Height(BigSliderHeight)))
                    _selectedDropSkinTemplateId = i;
            }
        }
        else
            GUILayout.Label("Inventory.skins недоступен (зайди в меню/инвентарь)", _labelStyle);

        if (GUILayout.Button("Дроп выбранного оружия + скин", _btnStyle, GUILayout.Height(44f)))
            DevModMenuActions.DropWeaponFromList(
                _selectedDropWeaponId, selW.WeaponType, _selectedDropSkinTemplateId);

        GUILayout.Space(6f);
        if (GUILayout.Button("Выдать себе (оружие + скин)", _btnStyle, GUILayout.Height(48f)))
            DevModMenuActions.GiveWeaponToLocalFromList(_selectedDropWeaponId, _selectedDropSkinTemplateId);

        // This grant targets the local user through SessionManager.ResolveUserId. It does not set
        // the pending state used by the grid grant, so HandleSkinGrantResponse ignores the reply
        // unless that user id happens to equal _skinGrantPendingUserId.
        if (DevModAccess.HasFeature("skin_grant") && _selectedDropSkinTemplateId >= 0 &&
            GUILayout.Button($"Выдать этот скин себе в инвентарь (tpl={_selectedDropSkinTemplateId})",
                _btnStyle, GUILayout.Height(48f)))
            DevModMenuActions.SendDevAction("add_skin", SessionManager.ResolveUserId(),
                0, null, null, _selectedDropSkinTemplateId);
    }

    private void DrawStalkerTab()
    {
        if (!DevModAccess.HasFeature("sg_mod"))
            return;

        StalkerManager sgMgr = StalkerManager.Instance;
        // Without a StalkerManager the phase shows a dash and the tile hints below are skipped.
        string phase = sgMgr != null ? sgMgr.ServerPhase : "—";
        GUILayout.Label($"Текущая фаза SG: {phase}", _labelStyle);
        GUILayout.Label("Пока mod menu открыт — лазеры/плитки/фантомы не убивают.", _labelStyle);

        // Toggling tile display repaints every tile's colour right away instead of waiting for the
        // next state change.
        DrawCheckFeature("Показать опасные плитки (dev)", "sg_mod",
            () => SgShowDangerTiles, v =>
            {
                SgShowDangerTiles = v;
                StalkerTileRoundState.RefreshAllTileColors();
            });
        DrawCheckFeature("Иммунитет к лазерам SG", "sg_laser",
            () => SgLaserImmunity, v => SgLaserImmunity = v);

        // The hint line appears only for stage 3 with a known safe colour or stage 4 in phantom
        // mode.
        if (SgShowDangerTiles && sgMgr != null)
        {
            if (sgMgr.IsStage3Active() && StalkerTileRoundState.SafeColorIndex >= 0)
            {
                string nm = TallaFen.TS.Gameplay.StalkerGameLogic.GetTileColorNameRu(
                    StalkerTileRoundState.SafeColorIndex);
                GUILayout.Label($"Этап 3: красные = не {nm}", _labelStyle);
            }
            else if (sgMgr.IsStage4Active() && StalkerTileRoundState.PhantomMode)
                GUILayout.Label("Этап 4: красные = фантомные (проваливаются)", _labelStyle);
        }

        GUILayout.Space(8f);
        GUILayout.Label("Сменить этап (dev, сервер):", _labelStyle);
        // Each button asks the server for the named phase through DrawSgPhaseButton; the first
        // argument is the phase key that is sent.
        DrawSgPhaseButton("waiting", "Waiting");
        DrawSgPhaseButton("warmup", "Warmup");
        DrawSgPhaseButton("stage2", "Stage 2 (двери)");
        DrawSgPhaseButton("stage3", "Stage 3 (плитки цвет)");
        DrawSgPhaseButton("stage3_prep", "Stage 3 prep");
        DrawSgPhaseButton("stage4_prep", "Stage 4 prep");
        DrawSgPhaseButton("stage4", "Stage 4 (фантомы)");
    }

    /// <summary>
    /// Rebuilds the shared list at most every 0.25 s. Unscaled time keeps refreshing while
    /// timeScale is 0. The first call always fills the list because _hasRoomPlayerEntries starts
    /// false. The same list instance is returned and cleared on each refresh, so callers should not
    /// keep it across frames.
    /// </summary>
    private List<RoomPlayerEntry> GetCachedRoomPlayers()
    {
        if (!_hasRoomPlayerEntries || Time.unscaledTime >= _roomPlayerEntriesRefreshAt)
        {
            RefreshRoomPlayerEntries(_roomPlayerEntries);
            _roomPlayerEntriesRefreshAt = Time.unscaledTime + 0.25f;
            _hasRoomPlayerEntries = true;
        }
        return _roomPlayerEntries;
    }

    private static void RefreshRoomPlayerEntries(List<RoomPlayerEntry> list)
    {
        // The list is cleared and refilled in place, so every holder of this list sees the new
        // rows.
        list.Clear();
        foreach (PlayerStats ps in BotNavSync.GetCachedLivePlayerStats())
        {
            if (ps == null) continue;
            // Skips objects under a DevModEspPreviewMarker so they never show up as room players.
            if (ps.GetComponentInParent<DevModEspPreviewMarker>() != null) continue;

            MultiplayerPlayer owner = ps.PlayerPhotonView != null ? ps.PlayerPhotonView.owner : null;
            // Values stay 0 when there is no owner, no custom properties, a missing key or text
            // that does not parse. A userId of 0 makes SendSelectedSkinToPlayer refuse that row.
            int userId = 0, kills = 0, deaths = 0, assists = 0;
            int ping = 0;
            if (owner != null)
            {
                ping = ScoreboardPlayerStats.GetPing(owner);
                if (owner.CustomProperties != null)
                {
                    if (owner.CustomProperties.ContainsKey("userId"))
                        int.TryParse(owner.CustomProperties["userId"].ToString(), out userId);
                    if (owner.CustomProperties.ContainsKey("kills"))
                        int.TryParse(owner.CustomProperties["kills"].ToString(), out kills);
                    if (owner.CustomProperties.ContainsKey("deaths"))
                        int.TryParse(owner.CustomProperties["deaths"].ToString(), out deaths);
                    if (owner.CustomProperties.ContainsKey("assists"))
                        int.TryParse(owner.CustomProperties["assists"].ToString(), out assists);
                }
            }

            string wName = null;
            PlayerWeaponManager wm = ps.GetComponentInChildren<PlayerWeaponManager>();
            if (wm?.CurrentWeapon != null)
            {
                PlayerWeapon pw = wm.CurrentWeapon.GetComponent<PlayerWeapon>();
                if (pw != null)
                    wName = pw.WeaponName;
            }

            // Without an owner the row falls back to the GameObject name. The stats reference is
            // kept so later actions can reach the live component.
            list.Add(new RoomPlayerEntry
            {
                displayName = owner != null ? owner.NickName : ps.name,
                userId = userId,
                health = ps.PlayerHealth,
                kills = kills,
                deaths = deaths,
                assists = assists,
                ping = ping,
                team = ps.PlayerTeam.ToString(),
                weaponName = wName,
                isBot = ps.IsClientBot,
                stats = ps
            });
        }
    }

    private void RefillHealthArmor()
    {
        // Gate is checked first, so a refused feature exits before the local player is even looked
        // up.
        if (!DevModAccess.Gate("heal"))
            return;

        if (!TryGetLocalStats(out PlayerStats stats, out PlayerMovementController _))
            return;

        // Sets health and armour to 100 and marks the player alive; nothing is applied when no
        // local player stats are found.
        stats.PlayerHealth = 100;
        stats.PlayerArmor = 100;
        stats.isAlive = true;
    }
}

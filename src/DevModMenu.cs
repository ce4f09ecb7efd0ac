/*
 * Draws the moderator ban tab of an IMGUI menu and keeps a full-screen uGUI overlay behind that
 * menu. The ban tab filters the cached room players to real users and lets the moderator pick one.
 * Picking a player starts a coroutine that fetches a profile by POST and then loads the player and
 * clan avatars through UnifiedImageCache; the result is published only if _banProfileUserId still
 * matches. The ban, temporary-ban and unban buttons pass the selected id, name and reason to
 * DevModMenuActions. The overlay is built once under a version number, and SyncRaycastBlocker
 * shows or hides it and redoes its layout only on first show or after a screen-size change. Its
 * backdrop uses an external video file first, then a PlayerStatusManager clip, then a still image,
 * then a plain dark tint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;

public partial class DevModMenu : MultiplayerBehaviour
{
    /// <summary>
    /// Runs on every IMGUI pass, so the selection index, reason and duration text live in fields;
    /// it stops early without the ban feature, with no eligible players, or when the target may not
    /// be banned.
    /// </summary>
    void DrawBansTab()
    {
        // Checked before anything else, so unauthorised users see only this notice and no player
        // list.
        if (!DevModAccess.HasFeature("ban"))
        {
            GUILayout.Label("Баны доступны только авторизованным модераторам", _labelStyle, Array.Empty<GUILayoutOption>());
            return;
        }

        // The current Moscow time is shown as a reference for reading the temporary-ban end time
        // further down.
        GUILayout.Label("Сейчас МСК: " + FormatMskNow(), _labelStyle, Array.Empty<GUILayoutOption>());
        GUILayout.Space(6f);

        List<RoomPlayerEntry> inRoom = GetCachedRoomPlayers();
        List<RoomPlayerEntry> list = new List<RoomPlayerEntry>();
        // Bots and entries without a positive user id are dropped, because every action below is
        // keyed by userId and RequestBanProfile ignores ids of zero or less.
        for (int i = 0; i < inRoom.Count; i++)
        {
            if (!inRoom[i].isBot && inRoom[i].userId > 0)
                list.Add(inRoom[i]);
        }
        if (list.Count == 0)
        {
            GUILayout.Label("Нет игроков в комнате", _labelStyle, Array.Empty<GUILayoutOption>());
            return;
        }
        // Keeps the stored index valid when players leave; for example, index 4 with 3 eligible
        // players becomes 2. Because the list is rebuilt on each pass, the same index can then
        // point at a different player.
        _banSelectedIdx = Mathf.Clamp(_banSelectedIdx, 0, list.Count - 1);

        GUILayout.Label("Игроки в комнате:", _labelStyle, Array.Empty<GUILayoutOption>());
        for (int j = 0; j < list.Count; j++)
        {
            RoomPlayerEntry p = list[j];
            string clanTag = GetClanTagFromStats(p.stats);
            string listLabel = string.IsNullOrEmpty(clanTag)
                ? p.displayName
                : "[" + clanTag + "] " + p.displayName;
            listLabel += $"  ID:{p.userId}";
            // The selected row is drawn with the active-tab style.
            GUIStyle style = _banSelectedIdx == j ? _tabActiveStyle : _btnStyle;
            if (GUILayout.Button(listLabel, style, GUILayout.Height(40f)))
            {
                _banSelectedIdx = j;
                // A click always restarts the load, even on the player already selected, because
                // RequestBanProfile does not compare ids.
                RequestBanProfile(p);
            }
        }

        RoomPlayerEntry sel = list[_banSelectedIdx];
        // owner is null when stats or its photon view is missing; that null goes as it is to
        // GetPlayerAdminLevel and CanBanTarget.
        MultiplayerPlayer owner = sel.stats?.PlayerPhotonView?.owner;
        int targetLvl = DevModAccess.GetPlayerAdminLevel(owner);
        bool canBan = DevModAccess.CanBanTarget(owner);

        GUILayout.Space(8f);
        // Starts a new request whenever the selected id differs from the last requested one, for
        // example after the clamp above moved the selection.
        DrawBanProfilePanel(sel);
        GUILayout.Label("Ник: " + sel.displayName, _labelStyle, Array.Empty<GUILayoutOption>());
        GUILayout.Label($"ID: {sel.userId}", _labelStyle, Array.Empty<GUILayoutOption>());
        // Falls back to the clan tag from the loaded profile, then to a dash.
        GUILayout.Label("Клан: " + GetClanTagDisplay(sel), _labelStyle, Array.Empty<GUILayoutOption>());
        // Without ban rights, the message tells apart a target of admin level 1 or higher from a
        // plain lack of rights, and no reason field or buttons are drawn.
        if (!canBan)
        {
            GUILayout.Label(
                targetLvl >= 1
                    ? "<color=#FF8888>Нельзя банить игрока с равным или выше уровнем</color>"
                    : "<color=#FF8888>Недостаточно прав</color>",
                _labelStyle, Array.Empty<GUILayoutOption>());
            return;
        }

        GUILayout.Space(6f);
        GUILayout.Label("Причина:", _labelStyle, Array.Empty<GUILayoutOption>());
        _banReason = GUILayout.TextField(_banReason, _btnStyle, GUILayout.Height(48f));
        // GUI.changed can also be set by controls drawn earlier in the same pass, so any change in
        // this pass flags the config as dirty.
        if (Event.current.type == EventType.KeyUp || GUI.changed) MarkConfigDirty();

        GUILayout.Space(6f);
        GUILayout.Label("Временный бан (длительность):", _labelStyle, Array.Empty<GUILayoutOption>());
        GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
        GUILayout.Label("Часы:", _labelStyle, GUILayout.Width(Scaled(80f)));
        _banTempHours = GUILayout.TextField(_banTempHours, _btnStyle, GUILayout.Height(44f), GUILayout.Width(Scaled(120f)));
        GUILayout.Label("Мин:", _labelStyle, GUILayout.Width(Scaled(50f)));
        _banTempMinutes = GUILayout.TextField(_banTempMinutes, _btnStyle, GUILayout.Height(44f), GUILayout.Width(Scaled(120f)));
        GUILayout.EndHorizontal();
        // Recomputed from the raw text on every pass; for example, "2" hours and "30" minutes
        // gives 150, and the preview shows now plus 150 minutes.
        int durationMinutes = ParseBanDurationMinutes();
        if (durationMinutes > 0)
            GUILayout.Label($"До (МСК): {FormatMskUntil(durationMinutes)}", _labelStyle, Array.Empty<GUILayoutOption>());

        GUILayout.Space(8f);
        // The permanent ban and unban buttons act whatever the duration is, and the reason may be
        // empty.
        if (GUILayout.Button("⛔ Перманентный бан", _btnStyle, GUILayout.Height(52f)))
            DevModMenuActions.BanUserPermanent(sel.userId, sel.displayName, _banReason);
        // The button is evaluated before the duration check, so a click with a duration of 0 is
        // consumed and does nothing; the hint below shows why.
        if (GUILayout.Button("⏱ Временный бан", _btnStyle, GUILayout.Height(52f)) && durationMinutes > 0)
            DevModMenuActions.BanUserTemporary(sel.userId, sel.displayName, _banReason, durationMinutes);
        if (durationMinutes <= 0)
            GUILayout.Label("Для временного бана укажите длительность > 0", _labelStyle, Array.Empty<GUILayoutOption>());
        if (GUILayout.Button("✅ Разбанить", _btnStyle, GUILayout.Height(52f)))
            DevModMenuActions.UnbanUser(sel.userId, sel.displayName, _banReason);
    }

    void DrawBanProfilePanel(RoomPlayerEntry sel)
    {
        // Only a change of selected id triggers a request, so repeated passes for the same player
        // do not restart the coroutine.
        if (sel.userId != _banProfileUserId)
            RequestBanProfile(sel);

        float avPx = Scaled(72f);
        GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
        // _banProfile may be a loading placeholder without textures; null textures are drawn as
        // the default avatar.
        DrawBanAvatarBox(_banProfile?.playerTex, avPx);
        GUILayout.Space(Scaled(8f));
        DrawBanAvatarBox(_banProfile?.clanTex, avPx);
        GUILayout.BeginVertical(Array.Empty<GUILayoutOption>());
        // Once loading has finished without failure the column is left empty; the nickname, id and
        // clan labels are drawn by the caller.
        if (_banProfile != null && _banProfile.loading)
            GUILayout.Label("Загрузка профиля…", _labelStyle, Array.Empty<GUILayoutOption>());
        else if (_banProfile != null && _banProfile.failed)
            GUILayout.Label("Профиль не загружен", _labelStyle, Array.Empty<GUILayoutOption>());
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }

    void DrawBanAvatarBox(Texture2D tex, float size)
    {
        if (tex == null) tex = UnifiedImageCache.GetDefaultAvatarTexture();
        // Reserves a square of the given size from the layout and fits the texture inside it.
        Rect r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
        GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit);
    }

    void RequestBanProfile(RoomPlayerEntry e)
    {
        if (e.userId <= 0)
            return;
        // The requested id is stored first, so the coroutine's result can be matched against it
        // when it finishes.
        _banProfileUserId = e.userId;
        // Only one load runs at a time; the previous one is stopped before its result can be
        // published.
        if (_banProfileCoroutine != null)
            StopCoroutine(_banProfileCoroutine);
        // The placeholder has no textures, so the panel shows default avatars until the new load
        // ends.
        _banProfile = new BanPanelProfile { loading = true };
        _banProfileCoroutine = StartCoroutine(LoadBanProfileCoroutine(e));
    }

    /// <summary>
    /// Builds a separate profile from the in-room data, overlays the server fields, then resolves
    /// the textures; _banProfile is assigned only at the very end.
    /// </summary>
    IEnumerator LoadBanProfileCoroutine(RoomPlayerEntry e)
    {
        // uid is captured so the final check compares against the id this load was started for.
        int uid = e.userId;
        MultiplayerPlayer owner = e.stats?.PlayerPhotonView?.owner;
        var profile = new BanPanelProfile
        {
            nickname = e.displayName,
            clanTag = GetClanTagFromStats(e.stats),
            targetAdminLevel = DevModAccess.GetPlayerAdminLevel(owner),
            loading = true,
        };
        // The avatar version and URL from custom properties are fallbacks for fields the server
        // response leaves empty.
        int avVer = GetAvatarVersionFromPlayer(owner);
        string avUrl = GetAvatarUrlFromPlayer(owner);

        WWWForm form = new WWWForm();
        form.AddField("userId", uid.ToString());
        // The using block disposes the request once the response has been read; texture downloads
        // happen after it.
        using (UnityWebRequest www = UnityWebRequest.Post(BanProfileUrl, form))
        {
            yield return www.SendWebRequest();
            // A failed request sets failed but goes on, so the custom-property avatar can still
            // load.
            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    // A parse exception is only logged; the profile keeps its in-room values and
                    // failed stays false.
                    BanProfileApiResponse res = JsonUtility.FromJson<BanProfileApiResponse>(www.downloadHandler.text);
                    if (res != null)
                    {
                        // Empty server nickname or clan tag values do not overwrite the in-room
                        // ones, but the image URL, clan URL and version are copied even when empty
                        // and are filled in below.
                        if (!string.IsNullOrEmpty(res.nickname))
                            profile.nickname = res.nickname;
                        if (!string.IsNullOrEmpty(res.clan_tag))
                            profile.clanTag = res.clan_tag;
                        profile.profileImage = res.profile_image;
                        profile.clanAvatarUrl = res.clan_avatar_url;
                        profile.avatarVersion = res.avatar_version;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[DevMod/Bans] profile parse: " + ex.Message);
                }
            }
            else
                profile.failed = true;
        }

        if (string.IsNullOrEmpty(profile.profileImage))
            profile.profileImage = avUrl;
        // A version of 0 or less counts as missing; for example, a server value of 0 and a custom
        // property of 5 gives 5.
        if (profile.avatarVersion <= 0)
            profile.avatarVersion = avVer;

        if (!string.IsNullOrEmpty(profile.profileImage))
        {
            // The cache is keyed by uid, version and URL; on a miss the download is awaited, and
            // tmp stays null if the callback never delivers a texture.
            if (UnifiedImageCache.TryGetAvatar(uid, profile.avatarVersion, profile.profileImage, out Texture2D cached))
                profile.playerTex = cached;
            else
            {
                Texture2D tmp = null;
                yield return UnifiedImageCache.DownloadAvatarCoroutine(uid, profile.avatarVersion, profile.profileImage,
                    t => tmp = t);
                profile.playerTex = tmp;
            }
        }

        if (!string.IsNullOrEmpty(profile.clanAvatarUrl))
        {
            Texture2D ct = null;
            // The disk cache and the download use the same "clan_avatar_" prefix.
            if (UnifiedImageCache.TryLoadTextureFromDisk(profile.clanAvatarUrl, out ct, "clan_avatar_"))
                profile.clanTex = ct;
            else
                yield return UnifiedImageCache.DownloadUrlCoroutine(profile.clanAvatarUrl, "clan_avatar_", t => ct = t);
            // Assigned after either branch, so ct holds the disk texture or the downloaded one, or
            // null.
            profile.clanTex = ct;
        }

        profile.loading = false;
        // If another player was selected meanwhile, the ids differ and this result is dropped,
        // leaving the newer request's placeholder in place.
        if (_banProfileUserId == uid)
            _banProfile = profile;
    }

    /// <summary>
    /// Returns "" rather than null when the owner, its properties, the key or the value is missing,
    /// so callers can test with IsNullOrEmpty.
    /// </summary>
    static string GetClanTagFromStats(PlayerStats stats)
    {
        MultiplayerPlayer owner = stats?.PlayerPhotonView?.owner;
        if (owner?.CustomProperties == null || !owner.CustomProperties.ContainsKey("clanTag"))
            return "";
        return owner.CustomProperties["clanTag"]?.ToString() ?? "";
    }

    string GetClanTagDisplay(RoomPlayerEntry e)
    {
        string c = GetClanTagFromStats(e.stats);
        if (!string.IsNullOrEmpty(c))
            return c;
        // The profile's tag is used only when the profile belongs to this same user id.
        if (_banProfile != null && e.userId == _banProfileUserId && !string.IsNullOrEmpty(_banProfile.clanTag))
            return _banProfile.clanTag;
        return "—";
    }

    /// <summary>
    /// "avatar_version" is checked before "avatarVersion"; a value that fails to convert falls
    /// through to the next key, and the result ends at 0.
    /// </summary>
    static int GetAvatarVersionFromPlayer(MultiplayerPlayer player)
    {
        if (player?.CustomProperties == null)
            return 0;
        if (player.CustomProperties.ContainsKey("avatar_version"))
        {
            try { return Convert.ToInt32(player.CustomProperties["avatar_version"]); }
            catch { /* ignore */ }
        }
        if (player.CustomProperties.ContainsKey("avatarVersion"))
        {
            try { return Convert.ToInt32(player.CustomProperties["avatarVersion"]); }
            catch { /* ignore */ }
        }
        return 0;
    }

    static string GetAvatarUrlFromPlayer(MultiplayerPlayer player)
    {
        // Returns null rather than "" when there is no URL, which the profile fallback treats as
        // missing.
        if (player?.CustomProperties == null || !player.CustomProperties.ContainsKey("avatarUrl"))
            return null;
        return player.CustomProperties["avatarUrl"]?.ToString();
    }

    /// <summary>
    /// Empty or non-numeric text parses as 0 and negatives clamp to 0; for example, "-3" hours and
    /// "abc" minutes gives 0, which disables the temporary ban.
    /// </summary>
    int ParseBanDurationMinutes()
    {
        int.TryParse(_banTempHours?.Trim(), out int h);
        int.TryParse(_banTempMinutes?.Trim(), out int m);
        h = Mathf.Max(0, h);
        m = Mathf.Max(0, m);
        return h * 60 + m;
    }

    static string FormatMskNow()
    {
        // Moscow time here is a fixed UTC+3 offset with no time-zone lookup.
        return DateTime.UtcNow.AddHours(3).ToString("dd.MM.yyyy HH:mm");
    }

    static string FormatMskUntil(int durationMinutes)
    {
        // Used only for display; the ban call itself receives the number of minutes.
        return DateTime.UtcNow.AddHours(3).AddMinutes(durationMinutes).ToString("dd.MM.yyyy HH:mm");
    }

    // ───────────────────── InputBlocker (под ControlsSceneUIBridge) ─────────────────────

    void EnsureRaycastBlocker()
    {
        // A root built under any other version number is torn down and rebuilt, so 7 marks the
        // current layout.
        if (_raycastBlockerRoot != null && _blockerBuildVersion == 7)
            return;

        // Destroys first so the old root, render texture and event handler from an earlier build
        // do not linger.
        DestroyRaycastBlocker();

        _raycastBlockerRoot = new GameObject("DevModRaycastBlocker");
        // The overlay survives scene loads; it is removed only through DestroyRaycastBlocker.
        UnityEngine.Object.DontDestroyOnLoad(_raycastBlockerRoot);

        Canvas canvas = _raycastBlockerRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        // Starts at the constant; SyncRaycastBlocker later raises it above other canvases.
        canvas.sortingOrder = BlockerCanvasSortOrder;
        canvas.pixelPerfect = false;

        CanvasScaler scaler = _raycastBlockerRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A matchWidthOrHeight of 0 scales by width only against the 1920×1080 reference.
        scaler.matchWidthOrHeight = 0f;

        // The raycaster exists but SyncRaycastBlocker disables it.
        _raycastBlockerRoot.AddComponent<GraphicRaycaster>();

        // The transparent stretched image is created before the centred RawImage that shows the
        // backdrop.
        _fullScreenRaycastRt = CreateFullScreenRaycastCapture("FullScreenRaycast", _raycastBlockerRoot.transform);
        _fullScreenBlockerRt = CreateBlockerPanel("FullScreenBlock", _raycastBlockerRoot.transform);
        _fullScreenBlockerImage = _fullScreenBlockerRt.GetComponent<RawImage>();

        // The video plays silently into a render texture shown by the backdrop RawImage; it is not
        // played on awake, so it starts only when the menu is shown.
        _menuBackdropVideo = _raycastBlockerRoot.AddComponent<VideoPlayer>();
        _menuBackdropVideo.playOnAwake = false;
        _menuBackdropVideo.isLooping = true;
        _menuBackdropVideo.skipOnDrop = true;
        _menuBackdropVideo.waitForFirstFrame = true;
        _menuBackdropVideo.audioOutputMode = VideoAudioOutputMode.None;
        _menuBackdropVideo.renderMode = VideoRenderMode.RenderTexture;
        EnsureMenuBackdropRenderTexture();
        _menuBackdropVideo.targetTexture = _menuBackdropRt;
        // After preparation the handler starts playback, but only while the menu is open.
        _menuBackdropVideo.prepareCompleted += OnMenuBackdropVideoPrepared;

        _blockerBuildVersion = 7;
        // Clearing the flag and setting the sizes to -1, which no screen has, forces the next sync
        // to do a full layout pass; the root starts hidden.
        _blockerVisualInitialized = false;
        _blockerLastScreenWidth = -1;
        _blockerLastScreenHeight = -1;
        _raycastBlockerRoot.SetActive(false);
    }

    /// <summary>RT под видео: 1280×720.</summary>
    void EnsureMenuBackdropRenderTexture()
    {
        if (_menuBackdropRt != null)
        {
            // A texture of the right size is reused; any other is released and destroyed before a
            // new one is made.
            if (_menuBackdropRt.width == 1280
                && _menuBackdropRt.height == BackdropVideoHeight)
                return;
            _menuBackdropRt.Release();
            UnityEngine.Object.Destroy(_menuBackdropRt);
            _menuBackdropRt = null;
        }

        _menuBackdropRt = new RenderTexture(1280, BackdropVideoHeight, 0, RenderTextureFormat.ARGB32)
        {
            name = "DevModMenuBackdropRT"
        };
        _menuBackdropRt.Create();
        // Rebinds the target so the player does not keep pointing at the destroyed texture.
        if (_menuBackdropVideo != null)
            _menuBackdropVideo.targetTexture = _menuBackdropRt;
    }

    static void ApplyStretchFullScreen(RectTransform rt)
    {
        if (rt == null)
            return;
        // Anchors 0 to 1 with zero offsets stretch the rect over the whole parent canvas.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    static void ApplyMiddleCenterReferenceSize(RectTransform rt, Vector2 referenceSize)
    {
        if (rt == null)
            return;
        // Centre anchors and pivot, with sizeDelta set to the reference size, give a fixed-size
        // panel in canvas units centred on screen.
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = referenceSize;
    }

    static RectTransform CreateFullScreenRaycastCapture(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        ApplyStretchFullScreen(rt);
        Image img = go.GetComponent<Image>();
        // Fully transparent and not a raycast target, so it affects neither the picture nor input.
        img.color = new Color(0f, 0f, 0f, 0f);
        img.raycastTarget = false;
        return rt;
    }

    static RectTransform CreateBlockerPanel(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        ApplyMiddleCenterReferenceSize(rt, BackdropReferenceSize);
        RawImage img = go.GetComponent<RawImage>();
        // A black tint at the overlay alpha until ApplyMenuBackdropVisual assigns a texture.
        img.color = new Color(0f, 0f, 0f, MenuOverlayAlpha);
        img.raycastTarget = false;
        return rt;
    }

    static void PlaceFullScreenRaycastCapture(RectTransform rt)
    {
        if (rt == null)
            return;
        // Reactivates the object and reapplies the layout on each sync layout pass.
        rt.gameObject.SetActive(true);
        ApplyStretchFullScreen(rt);
    }

    static void PlaceFullScreenBlocker(RectTransform rt)
    {
        if (rt == null)
            return;
        rt.gameObject.SetActive(true);
        ApplyMiddleCenterReferenceSize(rt, BackdropReferenceSize);
    }

    void OnMenuBackdropVideoPrepared(VideoPlayer source)
    {
        // Ignores a preparation that finishes after the menu closed or the overlay was hidden, so
        // video does not start in the background.
        if (!_menuOpen || _raycastBlockerRoot == null || !_raycastBlockerRoot.activeSelf)
            return;
        if (source != null && source.isPrepared && !source.isPlaying)
            source.Play();
    }

    void StopMenuBackdropVideo()
    {
        if (_menuBackdropVideo == null)
            return;
        // Pause keeps the loaded source, so showing the menu again can resume it.
        if (_menuBackdropVideo.isPlaying)
            _menuBackdropVideo.Pause();
    }

    bool TryStartMenuBackdropVideo(out bool usingVideo)
    {
        // Returns true with usingVideo set when a video source is ready: an external file first,
        // then the PlayerStatusManager clip. Otherwise it clears the tracking fields, pauses and
        // returns false.
        usingVideo = false;
        if (_menuBackdropVideo == null || _fullScreenBlockerImage == null)
            return false;

        EnsureMenuBackdropRenderTexture();

        if (DevModExternalAssets.TryResolveMenuBackgroundVideoPath(out string path))
        {
            // The source is reset only when the resolved path changed or a clip is in use; repeat
            // calls with the same path go straight to playback.
            if (_menuBackdropVideoPathLoaded != path || _menuBackdropVideoFromClip)
            {
                _menuBackdropVideo.Stop();
                _menuBackdropVideo.source = VideoSource.Url;
                _menuBackdropVideo.clip = null;
                _menuBackdropVideo.url = DevModExternalAssets.ToFileUrl(path);
                _menuBackdropVideoPathLoaded = path;
                _menuBackdropVideoFromClip = false;
                _menuBackdropVideo.Prepare();
            }

            _fullScreenBlockerImage.texture = _menuBackdropRt;
            // A white tint at the overlay alpha lets the video frames show through at that
            // transparency.
            _fullScreenBlockerImage.color = new Color(1f, 1f, 1f, MenuOverlayAlpha);
            if (!_menuBackdropVideo.isPlaying)
            {
                // Not yet prepared means Prepare is called, and the prepareCompleted handler plays
                // the video once it is ready.
                if (_menuBackdropVideo.isPrepared)
                    _menuBackdropVideo.Play();
                else
                    _menuBackdropVideo.Prepare();
            }

            usingVideo = true;
            return true;
        }

        PlayerStatusManager psm = PlayerStatusManager.Instance;
        if (psm != null && psm.devModMenuOverlayVideo != null)
        {
            UnityEngine.Video.VideoClip clip = psm.devModMenuOverlayVideo;
            // Same reset rule for the clip: only when a different clip is assigned or the player
            // was on a URL.
            if (_menuBackdropVideo.clip != clip || !_menuBackdropVideoFromClip)
            {
                _menuBackdropVideo.Stop();
                _menuBackdropVideo.source = VideoSource.VideoClip;
                _menuBackdropVideo.url = string.Empty;
                _menuBackdropVideo.clip = clip;
                _menuBackdropVideoPathLoaded = null;
                _menuBackdropVideoFromClip = true;
                _menuBackdropVideo.Prepare();
            }
            _fullScreenBlockerImage.texture = _menuBackdropRt;
            _fullScreenBlockerImage.color = new Color(1f, 1f, 1f, MenuOverlayAlpha);
            if (!_menuBackdropVideo.isPlaying)
            {
                if (_menuBackdropVideo.isPrepared)
                    _menuBackdropVideo.Play();
                else
                    _menuBackdropVideo.Prepare();
            }

            usingVideo = true;
            return true;
        }

        // Cleared so the next video source that appears gets a fresh setup.
        _menuBackdropVideoPathLoaded = null;
        _menuBackdropVideoFromClip = false;
        StopMenuBackdropVideo();
        return false;
    }

    void ApplyMenuBackdropVisual()
    {
        if (_fullScreenBlockerImage == null)
            return;
        // A video backdrop wins; the still images below are used only when no video source exists.
        if (TryStartMenuBackdropVideo(out _))
            return;

        Texture2D bg = null;
        var psm = PlayerStatusManager.Instance;
        if (psm != null)
            bg = psm.devModMenuOverlayBackground;
        if (bg == null)
        {
            // The external PNG is loaded once and cached; a failed load leaves the field null, so
            // it is tried again on the next call.
            if (_cachedExternalMenuBackdrop == null)
                DevModExternalAssets.TryLoadPngTexture("modmenu_overlay", out _cachedExternalMenuBackdrop);
            bg = _cachedExternalMenuBackdrop;
        }

        if (bg != null)
        {
            _fullScreenBlockerImage.texture = bg;
            _fullScreenBlockerImage.color = new Color(1f, 1f, 1f, MenuOverlayAlpha);
            // Resets the UV rect so the whole image shows.
            _fullScreenBlockerImage.uvRect = new Rect(0f, 0f, 1f, 1f);
            return;
        }

        _fullScreenBlockerImage.texture = null;
        // With no image at all, a black tint at the overlay alpha remains.
        _fullScreenBlockerImage.color = new Color(0f, 0f, 0f, MenuOverlayAlpha);
    }

    void SyncRaycastBlocker()
    {
        // The overlay is built before any check, so later steps can rely on the root existing.
        EnsureRaycastBlocker();
        if (_raycastBlockerRoot == null)
            return;

        // Hiding pauses the video and clears the visual flag, so the next show does a full layout
        // and backdrop pass.
        if (!_menuOpen || !DevModAccess.IsVerified)
        {
            if (_raycastBlockerRoot.activeSelf)
            {
                StopMenuBackdropVideo();
                _raycastBlockerRoot.SetActive(false);
            }
            _blockerVisualInitialized = false;
            return;
        }

        // Skips the work while nothing changed; a resize or rotation changes Screen.width or
        // Screen.height and runs the block below again.
        if (_blockerVisualInitialized && _raycastBlockerRoot.activeSelf
            && _blockerLastScreenWidth == Screen.width
            && _blockerLastScreenHeight == Screen.height)
            return;

        _raycastBlockerRoot.SetActive(true);

        Canvas blockerCanvas = _raycastBlockerRoot.GetComponent<Canvas>();
        if (blockerCanvas != null)
        {
            blockerCanvas.overrideSorting = true;
            // Recomputed on each layout pass, since the sort orders of the other canvases can
            // change.
            blockerCanvas.sortingOrder = ResolveBlockerCanvasSortOrder();
        }

        CanvasScaler blockerScaler = _raycastBlockerRoot.GetComponent<CanvasScaler>();
        if (blockerScaler != null)
            blockerScaler.matchWidthOrHeight = 0f;

        if (_fullScreenRaycastRt != null)
            PlaceFullScreenRaycastCapture(_fullScreenRaycastRt);
        if (_fullScreenBlockerRt != null)
            ApplyMenuBackdropVisual();

        PlaceFullScreenBlocker(_fullScreenBlockerRt);
        // The backdrop goes last among the root's children so it draws over the capture image, and
        // the root goes last among its own siblings.
        if (_fullScreenBlockerRt != null)
            _fullScreenBlockerRt.SetAsLastSibling();
        _raycastBlockerRoot.transform.SetAsLastSibling();

        GraphicRaycaster raycaster = _raycastBlockerRoot.GetComponent<GraphicRaycaster>();
        // With the raycaster off and raycastTarget false on both images, the overlay only draws
        // and does not intercept pointer input.
        if (raycaster != null)
            raycaster.enabled = false;

        _blockerLastScreenWidth = Screen.width;
        _blockerLastScreenHeight = Screen.height;
        _blockerVisualInitialized = true;
    }

    static int ResolveBlockerCanvasSortOrder()
    {
        // Puts the overlay 50 above the menu's highest canvas and 10 above the controls canvas,
        // and never below the constant; for example, 100, 200 and 260 give max(100, 250, 270) =
        // 270.
        int order = BlockerCanvasSortOrder;
        if (Menu.Instance != null)
            order = Mathf.Max(order, Menu.Instance.GetHighestCanvasSortOrder() + 50);
        if (ControlsSceneUIBridge.Instance != null)
            order = Mathf.Max(order, ControlsSceneUIBridge.Instance.GetControlsCanvasSortOrder() + 10);
        return order;
    }

    void DestroyRaycastBlocker()
    {
        // The render texture is freed even when the root is already gone.
        StopMenuBackdropVideo();
        _blockerVisualInitialized = false;
        if (_menuBackdropVideo != null)
            _menuBackdropVideo.prepareCompleted -= OnMenuBackdropVideoPrepared;
        if (_menuBackdropRt != null)
        {
            _menuBackdropRt.Release();
            UnityEngine.Object.Destroy(_menuBackdropRt);
            _menuBackdropRt = null;
        }
        if (_raycastBlockerRoot == null)
            return;
        // Destroying the root also destroys its canvas, images and video player, so only the
        // references need clearing.
        UnityEngine.Object.Destroy(_raycastBlockerRoot);
        _raycastBlockerRoot = null;
        _fullScreenRaycastRt = null;
        _fullScreenBlockerRt = null;
        _fullScreenBlockerImage = null;
        _menuBackdropVideo = null;
        _menuBackdropVideoPathLoaded = null;
        // Version 0 never matches 7, so the next EnsureRaycastBlocker call rebuilds.
        _blockerBuildVersion = 0;
    }
}

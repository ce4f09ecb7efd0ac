/*
 * Holds the client-side state of a colored-tile round in shared static fields and applies it to
 * the scene. A round payload arrives through ApplyRoundToAll. It drops a repeat of the same
 * payload within 0.35 s, then takes one of two paths. In Stage4 phantom mode it stores the
 * phantom, revealed and triggered tile sets. Otherwise it builds a per-tile color map that has one
 * to three safe tiles. Either way it then refreshes tile colors, the indicator and the UI.
 * TickGlobalTileHazard later checks the tile under the local player against the safe color, and
 * the platforms read this state through ResolveDisplayedColorIndex and IsPhantomIndex.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;

// ============================================================
// sgTile — раунд тайлов и общие принадлежности
// ============================================================

public static class StalkerTileRoundState
{
    /// <summary>
    /// -1 means no safe color is known; phantom rounds set it back to -1, and TickGlobalTileHazard
    /// may fill it from the manager's SafeTileIndex.
    /// </summary>
    private static int _safeColorIndex = -1;
    private static StalkerTileStage _activeRoundStage = StalkerTileStage.Stage3;
    /// <summary>
    /// Palette index per global tile index; empty in phantom rounds, and ResolveDisplayedColorIndex
    /// falls back to index modulo palette size when it is empty.
    /// </summary>
    private static int[] _roundTileColors = Array.Empty<int>();
    private static readonly HashSet<int> _phantomTileIndices = new HashSet<int>();
    private static readonly HashSet<int> _revealedPhantomIndices = new HashSet<int>();
    private static readonly HashSet<int> _triggeredPhantomIndices = new HashSet<int>();
    private static Image _sharedColorIndicator;
    /// <summary>
    /// Together with _lastRoundFingerprintAt, lets ApplyRoundToAll drop an identical payload that
    /// arrives again within 0.35 s of unscaled time.
    /// </summary>
    private static string _lastRoundFingerprint = "";
    private static float _lastRoundFingerprintAt;
    /// <summary>
    /// Unscaled time before which TickGlobalTileHazard reports no further hit.
    /// </summary>
    private static float _nextTileHazardHitAt;
    private static int _serverExpectedTileCount = 20;
    /// <summary>
    /// Safe color the round-start cue was last played for, so a repeated round with the same safe
    /// color stays silent.
    /// </summary>
    private static int _lastSafeColorAnnounced = -1;
    private static bool _phantomMode;

    public static readonly Color Stage4TileWhite = new Color(0.95f, 0.95f, 0.95f);
    public static readonly Color Stage4PhantomRed = new Color(0.92f, 0.18f, 0.15f);

    public static readonly Color DevDangerTileTint = new Color(0.95f, 0.12f, 0.10f, 1f);

    public static bool DevRevealDangerTiles => DevModMenu.SgShowDangerTilesActive;

    public static bool PhantomMode => _phantomMode;
    public static StalkerTileStage ActiveRoundStage => _activeRoundStage;
    public static int SafeColorIndex => _safeColorIndex;
    public static IReadOnlyCollection<int> PhantomTileIndices => _phantomTileIndices;

    /// <summary>
    /// Does nothing outside a room or when the scene has no playable tiles; indices are rebuilt
    /// first so the count matches the current scene.
    /// </summary>
    public static void ReportStage3TileCountToServer()
    {
        if (!MultiplayerNetwork.inRoom)
            return;
        StalkerTilePlatform.RebuildIndices();
        var playable = StalkerTilePlatform.CountPlayableTiles();
        if (playable <= 0)
            return;
        GameManager.instance?.SendGameServerPayload(new JObject
        {
            ["type"] = "gn_sg_tile_count",
            ["count"] = playable
        });
    }

    public static void RegisterColorIndicator(Image indicator)
    {
        if (indicator != null)
            _sharedColorIndicator = indicator;
    }

    /// <summary>
    /// Stage4 counts are clamped to 1–50, the same range IsPlayableStage4TileIndex accepts; other
    /// stages are only floored, so 0 becomes 1.
    /// </summary>
    public static void SetServerExpectedTileCount(int count, StalkerTileStage stage = StalkerTileStage.Stage3)
    {
        if (stage == StalkerTileStage.Stage4)
            _serverExpectedTileCount = Mathf.Clamp(count, 1, 50);
        else
            _serverExpectedTileCount = Mathf.Max(1, count);
    }

    public static bool IsPlayableStage4TileIndex(int globalIdx)
    {
        return globalIdx >= 0 && globalIdx < 50;
    }

    public static bool IsPhantomIndex(int globalIdx)
    {
        return _phantomMode && _phantomTileIndices.Contains(globalIdx);
    }

    public static bool IsPhantomRevealed(int globalIdx)
    {
        return _revealedPhantomIndices.Contains(globalIdx) || _triggeredPhantomIndices.Contains(globalIdx);
    }

    /// <summary>
    /// Prefers the live StalkerGameLogic instance, then a resolved manager of that type, and
    /// otherwise assumes 8 colors; GetPaletteColor below uses the same order with the static
    /// palette as its last fallback.
    /// </summary>
    public static int GetPaletteCount()
    {
        var sg = StalkerGameLogic.instance;
        if (sg != null)
            return sg.TilePaletteCount;
        return StalkerManager.Resolve() is StalkerGameLogic resolved ? resolved.TilePaletteCount : 8;
    }

    public static Color GetPaletteColor(int colorIndex)
    {
        var sg = StalkerGameLogic.instance;
        if (sg != null)
            return sg.GetTilePaletteColor(colorIndex);
        return StalkerManager.Resolve() is StalkerGameLogic resolved ? resolved.GetTilePaletteColor(colorIndex) : StalkerTilePalette.GetColor(colorIndex);
    }

    public static int GetRoundTileMapLength() => _roundTileColors?.Length ?? 0;

    public static void ApplyRoundToAll(
        int safeColorIndex,
        int[] tileColors,
        StalkerTileStage stage,
        bool phantomMode = false,
        int[] phantomTiles = null,
        int[] revealedTiles = null,
        int[] triggeredTiles = null)
    {
        _activeRoundStage = stage;
        // A phantom flag is ignored unless the stage is Stage4.
        _phantomMode = phantomMode && stage == StalkerTileStage.Stage4;

        // Only a non-phantom Stage3 round that carries a color map updates the expected tile
        // count, using the map length.
        if (!_phantomMode && stage == StalkerTileStage.Stage3 && tileColors != null && tileColors.Length > 0)
            SetServerExpectedTileCount(tileColors.Length, StalkerTileStage.Stage3);
        // Rebuilding before counting keeps the fallback map size in step with the tiles now in the
        // scene.
        StalkerTilePlatform.RebuildIndices();
        int totalTilesInScene = StalkerTilePlatform.CountPlayableTiles();

        // The fingerprint uses the raw arguments, so any changed field, or the same payload after
        // 0.35 s, is applied again.
        var fp = BuildRoundFingerprint(safeColorIndex, tileColors, stage, phantomMode, phantomTiles, revealedTiles, triggeredTiles);
        if (fp == _lastRoundFingerprint && Time.unscaledTime - _lastRoundFingerprintAt < 0.35f)
            return;
        _lastRoundFingerprint = fp;
        _lastRoundFingerprintAt = Time.unscaledTime;

        if (phantomMode && stage == StalkerTileStage.Stage4)
        {
            var map = StalkerMapController.Resolve();
            map?.ApplyStageArea(4);
        }

        // All three sets are emptied each round so phantoms from an earlier round do not carry
        // over; non-phantom rounds leave them empty.
        _phantomTileIndices.Clear();
        _revealedPhantomIndices.Clear();
        _triggeredPhantomIndices.Clear();

        if (_phantomMode)
        {
            _safeColorIndex = -1;
            _roundTileColors = Array.Empty<int>();
            AddIndexSet(_phantomTileIndices, phantomTiles);
            AddIndexSet(_revealedPhantomIndices, revealedTiles);
            AddIndexSet(_triggeredPhantomIndices, triggeredTiles);
        }
        else
        {
            // At least two colors keep one danger color available. The safe index wraps, so 10
            // with 8 colors gives 2, and a negative index gives 0.
            int palette = Mathf.Max(2, GetPaletteCount());
            _safeColorIndex = safeColorIndex >= 0 ? safeColorIndex % palette : 0;
            // The map length is the server map's length when one is sent, else the playable tile
            // count, never below 1.
            int mapCount = Mathf.Max(1, totalTilesInScene);
            if (tileColors != null && tileColors.Length > 0)
                mapCount = tileColors.Length;
            _roundTileColors = NormalizeTileColorMap(tileColors, mapCount, _safeColorIndex);
            UpdateColorIndicator(_safeColorIndex);

            if (_safeColorIndex != _lastSafeColorAnnounced)
            {
                _lastSafeColorAnnounced = _safeColorIndex;
                PlayerStatusManager.EnsureExists()?.PlaySgTileRoundStart(_safeColorIndex);
            }
        }

        // Colors are refreshed only after the new map or phantom sets are stored, since the
        // platforms read them from here.
        RefreshAllTileColors();
        if (_phantomMode)
        {
            int triggers = StalkerStage4TilePlatform.ApplyAllPhantomColliderModes(true);
            Debug.Log($"[Stalker] stage4 phantoms={_phantomTileIndices.Count} revealed={_revealedPhantomIndices.Count} triggers={triggers}");
        }
        else
        {
            Debug.Log($"[Stalker] stage3 tiles safe={_safeColorIndex} tiles={_roundTileColors.Length} client={totalTilesInScene} safeTiles={CountSafeTilesInMap(_roundTileColors, _safeColorIndex)} map=[{string.Join(",", _roundTileColors)}]");
        }

        // Non-phantom rounds push the safe color to the round UI; phantom rounds instead ask the
        // manager for a deferred collider refresh.
        if (!_phantomMode)
            BombModeUIController.Resolve()?.SyncSgTileRoundUi(_safeColorIndex);
        else
            StalkerManager.Resolve()?.RequestDeferredPhantomColliderRefresh();
    }

    /// <summary>
    /// Returns 0 for a null map or negative safe index.
    /// </summary>
    private static int CountSafeTilesInMap(int[] map, int safeIdx)
    {
        if (map == null || safeIdx < 0) return 0;
        int n = 0;
        for (int i = 0; i < map.Length; i++)
            if (map[i] == safeIdx) n++;
        return n;
    }

    /// <summary>
    /// The server map is used only if its length equals the tile count and, once clamped, it passes
    /// IsValidTileColorMap. Otherwise the map is built from a seed hashed from the server colors
    /// and safe index, so every client given the same input builds the same map.
    /// </summary>
    private static int[] NormalizeTileColorMap(int[] serverColors, int mapTileCount, int safeColorIndex)
    {
        int n = Mathf.Max(1, mapTileCount);
        int palette = Mathf.Max(2, GetPaletteCount());
        // Double modulo wraps negatives into range, e.g. -1 with 8 colors gives 7.
        int safeIdx = ((safeColorIndex % palette) + palette) % palette;
        int seed = HashTileSeed(serverColors, safeIdx);

        if (serverColors != null && serverColors.Length == n)
        {
            var clamped = ClampTileColorMap(serverColors, n, palette, safeIdx);
            if (IsValidTileColorMap(clamped, safeIdx, palette))
                return clamped;
        }

        // Сервер ещё не прислал цвета — одна и та же карта для всех в комнате.
        return BuildDeterministicTileColorMap(n, palette, safeIdx, seed);
    }

    /// <summary>
    /// The map is valid when 1 to min(3, n) tiles are safe and the danger tiles use at least
    /// min(dangerCount, palette - 1, 3) distinct colors. For example, 20 tiles with 2 safe and 8
    /// colors need 3 distinct danger colors; with one or no danger tile the variety check is
    /// skipped.
    /// </summary>
    private static bool IsValidTileColorMap(int[] map, int safeIdx, int palette)
    {
        if (map == null || map.Length == 0) return false;
        int n = map.Length;
        int safe = 0;
        var danger = new HashSet<int>();
        for (int i = 0; i < n; i++)
        {
            int c = ((map[i] % palette) + palette) % palette;
            if (c == safeIdx) safe++;
            else danger.Add(c);
        }

        int minSafe = 1;
        int maxSafe = Mathf.Min(3, n);
        if (safe < minSafe || safe > maxSafe) return false;

        int dangerCount = n - safe;
        if (dangerCount <= 1) return true;
        int need = Mathf.Min(Mathf.Min(dangerCount, palette - 1), 3);
        return danger.Count >= need;
    }

    /// <summary>
    /// Negative entries turn into the safe color and all others wrap into the palette. If no tile
    /// ends up safe, tile 0 is forced safe; a result with more than three safe tiles is still
    /// rejected by validation.
    /// </summary>
    private static int[] ClampTileColorMap(int[] serverColors, int n, int palette, int safeIdx)
    {
        int[] tileColors = new int[n];
        bool anySafe = false;
        for (int i = 0; i < n; i++)
        {
            int c = serverColors[i];
            if (c < 0) c = safeIdx;
            tileColors[i] = ((c % palette) + palette) % palette;
            if (tileColors[i] == safeIdx) anySafe = true;
        }

        if (!anySafe)
            tileColors[0] = safeIdx;

        return tileColors;
    }

    /// <summary>
    /// Picks 1 to min(3, n) safe tiles and shuffles all slot indices with Fisher–Yates. The first
    /// safeCount shuffled slots become safe, and the rest draw from a shuffled pool that cycles
    /// through every non-safe color.
    /// </summary>
    private static int[] BuildDeterministicTileColorMap(int tileCount, int paletteSize, int safeColorIndex, int seed)
    {
        int n = Mathf.Max(1, tileCount);
        int palette = Mathf.Max(2, paletteSize);
        int safeIdx = ((safeColorIndex % palette) + palette) % palette;

        var rng = new System.Random(seed);
        int minSafe = 1;
        int maxSafe = Mathf.Min(3, n);
        // Random.Next excludes its upper bound, hence maxSafe + 1; with a single tile the count is
        // always 1.
        int safeCount = Mathf.Clamp(rng.Next(minSafe, maxSafe + 1), minSafe, n);

        // Случайные слоты
        var slots = new int[n];
        for (int i = 0; i < n; i++) slots[i] = i;
        for (int i = n - 1; i > 0; i--)
        {
            int j = rng.Next(0, i + 1);
            (slots[i], slots[j]) = (slots[j], slots[i]);
        }

        var danger = new List<int>();
        for (int c = 0; c < palette; c++)
            if (c != safeIdx) danger.Add(c);
        if (danger.Count == 0)
            for (int c = 0; c < palette; c++) danger.Add(c);

        int dangerSlots = n - safeCount;
        var dangerPool = new List<int>(dangerSlots);
        // Round-robin fill, e.g. 17 danger slots with 7 danger colors takes colors 0–6 twice, then
        // the first three again.
        while (dangerPool.Count < dangerSlots)
        {
            for (int i = 0; i < danger.Count && dangerPool.Count < dangerSlots; i++)
                dangerPool.Add(danger[i]);
        }
        for (int i = dangerPool.Count - 1; i > 0; i--)
        {
            int j = rng.Next(0, i + 1);
            (dangerPool[i], dangerPool[j]) = (dangerPool[j], dangerPool[i]);
        }

        var map = new int[n];
        for (int i = 0; i < safeCount; i++)
            map[slots[i]] = safeIdx;

        int p = 0;
        for (int i = safeCount; i < n; i++)
        {
            int idx = slots[i];
            int pick = dangerPool[p++];
            // Avoids repeating the color of the previous slot in shuffled order by swapping in the
            // next later pool entry of a different color; if none remains, the repeat is kept.
            if (danger.Count > 1 && pick == map[slots[i - 1]])
            {
                for (int k = p; k < dangerPool.Count; k++)
                {
                    if (dangerPool[k] != map[slots[i - 1]])
                    {
                        (dangerPool[p - 1], dangerPool[k]) = (dangerPool[k], dangerPool[p - 1]);
                        pick = dangerPool[p - 1];
                        break;
                    }
                }
            }
            map[idx] = pick;
        }

        // Safe tiles were placed directly, so this pass normally changes nothing and only repairs
        // the count if it left the 1–3 range.
        EnforceSafeTileCount(map, slots, safeIdx, minSafe, maxSafe, danger, ref rng);
        return map;
    }

    /// <summary>Число безопасных плит всегда 1–3 независимо от количества тайлов на карте.</summary>
    private static void EnforceSafeTileCount(
        int[] map,
        int[] slots,
        int safeIdx,
        int minSafe,
        int maxSafe,
        List<int> danger,
        ref System.Random rng)
    {
        int n = map.Length;
        int safe = 0;
        for (int i = 0; i < n; i++)
            if (map[i] == safeIdx) safe++;

        // Random probing until counts fit; each successful probe moves the count one step toward
        // the range.
        while (safe < minSafe)
        {
            int idx = rng.Next(0, n);
            if (map[idx] != safeIdx)
            {
                map[idx] = safeIdx;
                safe++;
            }
        }

        while (safe > maxSafe)
        {
            int idx = rng.Next(0, n);
            if (map[idx] == safeIdx)
            {
                map[idx] = danger[rng.Next(0, danger.Count)];
                safe--;
            }
        }
    }

    /// <summary>
    /// Overflow wraps inside unchecked; e.g. null colors with safe index 2 gives 17 * 31 + 2 = 529.
    /// </summary>
    private static int HashTileSeed(int[] serverColors, int safeIdx)
    {
        unchecked
        {
            int h = 17;
            h = h * 31 + safeIdx;
            if (serverColors != null)
                for (int i = 0; i < serverColors.Length; i++)
                    h = h * 31 + serverColors[i];
            return h;
        }
    }

    private static string BuildRoundFingerprint(
        int safeColorIndex,
        int[] tileColors,
        StalkerTileStage stage,
        bool phantomMode,
        int[] phantomTiles,
        int[] revealedTiles,
        int[] triggeredTiles)
    {
        // Null arrays serialize as empty lists, so a null array and an empty array yield the same
        // fingerprint.
        string s = $"{(int)stage}|p={phantomMode}|s={safeColorIndex}|c={string.Join(",", tileColors ?? Array.Empty<int>())}";
        s += $"|ph={string.Join(",", phantomTiles ?? Array.Empty<int>())}";
        s += $"|rv={string.Join(",", revealedTiles ?? Array.Empty<int>())}";
        s += $"|tr={string.Join(",", triggeredTiles ?? Array.Empty<int>())}";
        return s;
    }

    /// <summary>
    /// Negative indices are skipped, and duplicates collapse in the set.
    /// </summary>
    private static void AddIndexSet(HashSet<int> set, int[] arr)
    {
        if (arr == null) return;
        for (int i = 0; i < arr.Length; i++)
            if (arr[i] >= 0) set.Add(arr[i]);
    }

    /// <summary>
    /// A triggered phantom also counts as revealed, so it stays revealed if a later payload lists
    /// it only as triggered.
    /// </summary>
    public static void ApplyPhantomTriggered(int globalTileIndex)
    {
        if (globalTileIndex < 0) return;
        _triggeredPhantomIndices.Add(globalTileIndex);
        _revealedPhantomIndices.Add(globalTileIndex);
        RefreshAllTileColors();
        // Синхронно обновляем коллайдеры, не ждём LateUpdate/сервер.
        StalkerStage4TilePlatform.ApplyAllPhantomColliderModes(false);
    }

    public static void RefreshAllTileColors()
    {
        // Stage4 tiles, phantom or not, use the Stage4 platform; other stages rebuild indices
        // before recoloring.
        if (_phantomMode || _activeRoundStage == StalkerTileStage.Stage4)
        {
            StalkerStage4TilePlatform.RefreshColors();
            return;
        }

        StalkerTilePlatform.RebuildIndices();
        StalkerTilePlatform.RefreshColors();
    }

    /// <summary>
    /// Returns -1 for a negative index or one past the map. Negative stored colors show as the safe
    /// color. With no map the color cycles by index, e.g. tile 11 with 8 colors shows 3.
    /// </summary>
    public static int ResolveDisplayedColorIndex(int globalTileIndex)
    {
        if (globalTileIndex < 0)
            return -1;

        if (_roundTileColors != null && _roundTileColors.Length > 0)
        {
            if (globalTileIndex >= _roundTileColors.Length)
                return -1;
            var tileColor = _roundTileColors[globalTileIndex];
            if (tileColor < 0 && _safeColorIndex >= 0)
                tileColor = _safeColorIndex;
            int palette = Mathf.Max(1, GetPaletteCount());
            return ((tileColor % palette) + palette) % palette;
        }

        int n = GetPaletteCount();
        if (n <= 0) return 0;
        return ((globalTileIndex % n) + n) % n;
    }

    /// <summary>
    /// The gates run in order: dev menu closed, a 0.1 s throttle shared through
    /// StalkerTilePlatform, Stage3 only, hazards active, the 0.85 s hit cooldown, then a live local
    /// player.
    /// </summary>
    public static void TickGlobalTileHazard()
    {
        if (DevModMenu.IsMenuOpen)
            return;
        if (Time.time < StalkerTilePlatform.NextGlobalCheckTime)
            return;
        // The throttle advances before the stage check, so it keeps moving in other stages too.
        StalkerTilePlatform.NextGlobalCheckTime = Time.time + 0.1f;

        if (_activeRoundStage != StalkerTileStage.Stage3)
            return;

        var sg = StalkerManager.Resolve();
        if (sg == null || !sg.AreTileHazardsActiveFor(StalkerTileStage.Stage3))
            return;

        if (Time.unscaledTime < _nextTileHazardHitAt)
            return;

        if (!TryGetLocalPlayerGo(out GameObject go, out PlayerStats stats))
            return;

        // With no standing tile, a hit is reported only when the player is grounded and not
        // visually inside any tile, so a player in mid-air is not hit.
        if (!StalkerTilePlatform.TryFindStandingTile(go, out int tile, out bool visuallyInside, out bool anyGrounded))
        {
            if (!visuallyInside && anyGrounded)
                TriggerTileHazard(sg, "tile", "SG_TILE:off_platform");
            return;
        }
        // Tiles beyond the round map are ignored, so an empty map never yields a wrong-color hit.
        if (tile < 0 || tile >= GetRoundTileMapLength())
            return;

        if (_safeColorIndex < 0 && sg.SafeTileIndex >= 0)
            _safeColorIndex = sg.SafeTileIndex;
        if (_safeColorIndex < 0)
            return;
        int displayed = ResolveDisplayedColorIndex(tile);
        // Any tile whose displayed color differs from the safe color counts as a hit.
        if (displayed < 0 || displayed != _safeColorIndex)
            TriggerTileHazard(sg, "tile", $"SG_TILE:wrong color={displayed} safe={_safeColorIndex} tile={tile}");
    }

    /// <summary>
    /// The cooldown is set before the manager is notified.
    /// </summary>
    public static void TriggerTileHazard(StalkerManager sg, string type, string src)
    {
        _nextTileHazardHitAt = Time.unscaledTime + 0.85f;
        PlayerStatusManager.EnsureExists()?.PlaySgTileWrongColor();
        sg.OnLocalHazardHit(type, src);
    }

    /// <summary>
    /// Succeeds only for the local player's tagged object, with PlayerStats on it or a child, alive
    /// with positive health and owning its PhotonView.
    /// </summary>
    public static bool TryGetLocalPlayerGo(out GameObject go, out PlayerStats stats)
    {
        go = null;
        stats = null;
        if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.player == null)
            return false;

        go = MultiplayerNetwork.player.TagObject as GameObject;
        if (go == null)
            return false;

        stats = go.GetComponent<PlayerStats>() ?? go.GetComponentInChildren<PlayerStats>(true);
        if (stats == null || !stats.isAlive || stats.PlayerHealth <= 0)
            return false;

        if (stats.PlayerPhotonView == null || !stats.PlayerPhotonView.isMine)
            return false;

        return true;
    }

    /// <summary>
    /// Computes the center of the controller's lower sphere in world space, e.g. center (0,1,0),
    /// height 2 and radius 0.5 give local (0,0.5,0). Without a CharacterController it falls back to
    /// the transform position.
    /// </summary>
    public static Vector3 GetPlayerFeet(GameObject localGo)
    {
        var cc = localGo.GetComponent<CharacterController>() ?? localGo.GetComponentInChildren<CharacterController>(true);
        if (cc != null)
            return localGo.transform.TransformPoint(cc.center - Vector3.up * (cc.height * 0.5f - cc.radius));
        return localGo.transform.position;
    }

    /// <summary>
    /// Cached IDs for the four color property names the helpers below write.
    /// </summary>
    private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int PropColor = Shader.PropertyToID("_Color");
    private static readonly int PropMainColor = Shader.PropertyToID("_MainColor");
    private static readonly int PropTintColor = Shader.PropertyToID("_TintColor");

    /// <summary>
    /// A negative index hides the indicator instead of coloring it.
    /// </summary>
    private static void UpdateColorIndicator(int safeColorIndex)
    {
        if (_sharedColorIndicator == null) return;

        if (safeColorIndex < 0)
        {
            _sharedColorIndicator.enabled = false;
            return;
        }

        _sharedColorIndicator.enabled = true;
        _sharedColorIndicator.color = GetPaletteColor(safeColorIndex);
    }

    /// <summary>
    /// Writes only the color properties the material's shader has.
    /// </summary>
    public static void ApplyColorToMaterial(Material mat, Color c)
    {
        if (mat == null) return;

        if (mat.HasProperty(PropBaseColor))
            mat.SetColor(PropBaseColor, c);
        if (mat.HasProperty(PropColor))
            mat.SetColor(PropColor, c);
        if (mat.HasProperty(PropMainColor))
            mat.SetColor(PropMainColor, c);
        if (mat.HasProperty(PropTintColor))
            mat.SetColor(PropTintColor, c);
    }

    /// <summary>Перед MaterialPropertyBlock нужно сбросить блок, иначе material.color игнорируется.</summary>
    public static void ApplyColorToRenderer(
        Renderer r,
        Material mat,
        MaterialPropertyBlock block,
        Color c)
    {
        if (r == null) return;

        if (mat == null)
            mat = r.material;

        // The renderer's existing block is cleared first so the material color takes effect. All
        // four names are then written into the block, whether or not the shader has them.
        r.SetPropertyBlock(null);
        ApplyColorToMaterial(mat, c);

        if (mat != null && mat.HasProperty(PropColor))
            mat.color = c;

        // A caller's block is cleared and reused; otherwise a new one is made per call.
        if (block == null)
            block = new MaterialPropertyBlock();

        block.Clear();
        block.SetColor(PropBaseColor, c);
        block.SetColor(PropColor, c);
        block.SetColor(PropMainColor, c);
        block.SetColor(PropTintColor, c);
        r.SetPropertyBlock(block);
    }
}

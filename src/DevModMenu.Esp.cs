/*
 * Draws an immediate-mode GUI overlay that marks other live players and active grenades and smoke
 * clouds on screen. DrawEspWorld filters the cached live player list and picks a colour from bot
 * status, team and line of sight. DrawEspForPlayer then projects each body to a screen box and
 * adds a corner box, bars, labels, skeleton, snapline or offscreen arrow according to the toggles.
 * Health and armour come first from a cache keyed by network view ID and filled by
 * CacheEspTargetStats, with the player's own fields as fallback. Line-of-sight raycasts are cached
 * per instance for a short time, and the grenade overlay lazily builds a shared ring texture and
 * label style before drawing.
 */
using System.Collections.Generic;
using UnityEngine;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.Player;

public partial class DevModMenu : MultiplayerBehaviour
{
    /// <summary>
    /// Exits without a main camera, without a local player, or when no overlay mode is enabled. The
    /// GUI calls made downstream only work during an OnGUI pass.
    /// </summary>
    private void DrawEspWorld()
    {
        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }

        if (!TryGetLocalStats(out PlayerStats localStats, out PlayerMovementController localMovement))
        {
            return;
        }

        // Agent preview alone is enough only when DevModAccess grants the "esp" feature; ESP or
        // wallhack alone always pass.
        if (!EspActive && !WallhackActive && !(WallhackAgentPreview && DevModAccess.HasFeature("esp")))
        {
            return;
        }

        foreach (PlayerStats ps in BotNavSync.GetCachedLivePlayerStats())
        {
            // Skips the local player, dead players and anything under a DevModEspPreviewMarker, so
            // preview agents are never drawn as targets.
            if (ps == null || ps == localStats || !ps.isAlive || ps.GetComponentInParent<DevModEspPreviewMarker>() != null)
            {
                continue;
            }

            // The default team value counts as no team, so two players left on the default team
            // are not treated as teammates.
            bool teammate = ps.PlayerTeam != default && ps.PlayerTeam == localStats.PlayerTeam;
            if (teammate && !EspShowTeammates && !FriendlyFireActive)
            {
                continue;
            }

            bool visible = IsEspTargetVisibleCached(cam, ps);
            Color color = ResolveEspColor(ps, localStats, visible);
            DrawEspForPlayer(cam, ps, localStats, color, visible, teammate);
        }
    }

    /// <summary>
    /// Draws every enabled element for one target. The screen box gates most elements; the skeleton
    /// and snapline are drawn independently of it.
    /// </summary>
    private void DrawEspForPlayer(Camera cam, PlayerStats ps, PlayerStats localStats, Color color, bool visible, bool teammate)
    {
        if (ps?.transform == null)
        {
            return;
        }

        // Preview forces the box, fill, health bar, nickname and distance on, whatever their own
        // toggles say.
        bool preview = WallhackAgentPreview && (WallhackActive || EspActive);
        ResolveEspBodyPoints(ps, out Vector3 feet, out Vector3 head);
        float distance = Vector3.Distance(localStats.transform.position, feet);

        bool showBox = EspStyle != default(EspMode) || WallhackActive || preview;
        // When the box is disabled, fails to project, or lies fully off screen, control falls to
        // the offscreen arrow branch instead.
        if (showBox && TryProjectEspBounds(cam, ps, feet, head, out Rect box, out bool onScreen) && onScreen)
        {
            if (EspStyle == EspMode.ChamsLite || preview)
            {
                // Translucent fill over the box, slightly stronger in preview (0.18 alpha) than in
                // the ChamsLite style (0.14).
                DrawRectGui(box, new Color(color.r, color.g, color.b, preview ? 0.18f : 0.14f));
            }

            DrawEspCornerBox2D(box, color, EspBoxThickness, EspCornerLength);

            if (EspShowHpBar || preview)
            {
                int hp = EspResolveHealth(ps);
                // The health bar sits 4 px right of the box and is 10 px wide, always measured
                // against a fixed maximum of 100.
                DrawEspVerticalHealthBar(new Rect(box.xMax + 4f, box.y, 10f, box.height), hp, 100, false);
            }

            if (EspShowArmorBar)
            {
                int armor = EspResolveArmor(ps);
                int maxArmor = ps.MaxArmor > 0 ? ps.MaxArmor : 100;
                // The armour bar starts at +17 px, leaving a 3 px gap after the health bar's 4 +
                // 10 px; a MaxArmor of zero or less falls back to 100.
                DrawEspVerticalArmorBar(new Rect(box.xMax + 17f, box.y, 6f, box.height), armor, maxArmor, false);
            }

            if (EspShowNicknames || preview)
            {
                string nick = GetEspPlayerNick(ps);
                if (teammate)
                {
                    nick = "[TEAM] " + nick;
                }
                if (ps.IsClientBot)
                {
                    // The bot prefix is applied after the team prefix, so a bot teammate reads
                    // "[BOT] [TEAM] name".
                    nick = "[BOT] " + nick;
                }

                // Label height is at least 18 px, otherwise 14% of the box; a 200 px box gives 28
                // px.
                float nickHeight = Mathf.Max(18f, box.height * 0.14f);
                GUI.Label(new Rect(box.x - 8f, box.y - nickHeight - 2f, box.width + 16f, nickHeight), nick, GetEspNickStyle(box.height, false));
            }

            if (EspShowDistance || preview)
            {
                // "[WALL]" marks an occluded target only when wallhack is off; with wallhack on,
                // visibility is forced true anyway. A distance of 12.6 formats as "13m".
                string distanceText = !visible && !WallhackActive
                    ? string.Format("{0:0}m [WALL]", distance)
                    : string.Format("{0:0}m", distance);
                float labelHeight = 16f;
                GUI.Label(new Rect(box.x, box.yMax + 2f, box.width + 24f, labelHeight), distanceText, GetEspNickStyle(box.height, true));
            }
        }
        else if (EspShowOffscreen && WallhackActive)
        {
            DrawEspOffscreenArrow(cam, feet, color);
        }

        // The skeleton is drawn even when the box was not, relying on DrawEspWorldLine to drop
        // lines behind the camera.
        if (EspStyle == EspMode.Lines || EspStyle == EspMode.ChamsLite)
        {
            DrawEspSkeleton(cam, ps, color);
        }

        // Snaplines run only to non-teammates and only under wallhack.
        if (EspShowSnaplines && WallhackActive && !teammate)
        {
            DrawEspSnapline(feet, cam, color);
        }
    }

    /// <summary>
    /// Finds world feet and head points with three fallbacks: a CharacterController capsule, then
    /// the movement controller's position, then the root transform with a fixed 1.72 m height. A
    /// null player yields feet at the origin and head at (0, 1.72, 0).
    /// </summary>
    private static void ResolveEspBodyPoints(PlayerStats ps, out Vector3 feet, out Vector3 head)
    {
        Transform root = ps != null ? ps.transform : null;
        feet = root != null ? root.position : Vector3.zero;
        head = feet + Vector3.up * 1.72f;
        if (ps == null)
        {
            return;
        }

        CharacterController controller = ps.GetComponent<CharacterController>() ?? ps.GetComponentInChildren<CharacterController>(true);
        if (controller != null)
        {
            Vector3 center = controller.transform.TransformPoint(controller.center);
            // The half height is at least the radius, matching a capsule that cannot be shorter
            // than its diameter. A controller with height 1.8 centred at y 0.9 on a root at y 0
            // gives feet at 0 and head at 1.8.
            float halfHeight = Mathf.Max(controller.height * 0.5f, controller.radius);
            feet = center - Vector3.up * halfHeight;
            head = center + Vector3.up * halfHeight;
            return;
        }

        PlayerMovementController movement = ps.PlayerMovementController ?? ps.GetComponent<PlayerMovementController>();
        if (movement != null)
        {
            // Feet are lifted 0.05 m above the movement transform, with the head a fixed 1.72 m
            // above that.
            feet = movement.transform.position + Vector3.up * 0.05f;
            head = feet + Vector3.up * 1.72f;
        }
    }

    /// <summary>
    /// Stores the latest health and armour for a view ID, clamping negatives to zero; non-positive
    /// IDs are ignored and later writes replace earlier ones. Nothing here removes entries.
    /// </summary>
    public static void CacheEspTargetStats(int photonViewId, int hp, int armor)
    {
        if (photonViewId <= 0)
        {
            return;
        }

        _espStatCache[photonViewId] = new Vector2Int(Mathf.Max(0, hp), Mathf.Max(0, armor));
    }

    /// <summary>
    /// Returns false with the defaults 100 health and 0 armour when the player has no view or no
    /// cache entry.
    /// </summary>
    private static bool TryGetCachedEspStats(PlayerStats ps, out int hp, out int armor)
    {
        hp = 100;
        armor = 0;
        if (ps?.PlayerPhotonView == null)
        {
            return false;
        }

        if (!_espStatCache.TryGetValue(ps.PlayerPhotonView.viewID, out Vector2Int cached))
        {
            return false;
        }

        hp = cached.x;
        armor = cached.y;
        return true;
    }

    /// <summary>
    /// Health is always clamped to 0–100, preferring cached values over PlayerHealth.
    /// </summary>
    private static int EspResolveHealth(PlayerStats ps)
    {
        if (ps == null)
        {
            return 100;
        }

        if (TryGetCachedEspStats(ps, out int hp, out int armor))
        {
            return Mathf.Clamp(hp, 0, 100);
        }

        return Mathf.Clamp(ps.PlayerHealth, 0, 100);
    }

    /// <summary>
    /// Armour is clamped to MaxArmor, or to 100 when MaxArmor is zero or less, preferring cached
    /// values over PlayerArmor.
    /// </summary>
    private static int EspResolveArmor(PlayerStats ps)
    {
        if (ps == null)
        {
            return 0;
        }

        if (TryGetCachedEspStats(ps, out int hp, out int armor))
        {
            return Mathf.Clamp(armor, 0, ps.MaxArmor > 0 ? ps.MaxArmor : 100);
        }

        return Mathf.Clamp(ps.PlayerArmor, 0, ps.MaxArmor > 0 ? ps.MaxArmor : 100);
    }

    /// <summary>
    /// Projects a world-axis-aligned box 0.72 m wide and 0.56 m deep around the body and returns
    /// its screen bounds in GUI coordinates. It returns false only when every corner is behind the
    /// camera; onScreen reports whether the result is big enough and overlaps the screen.
    /// </summary>
    private static bool TryProjectEspBounds(Camera cam, PlayerStats ps, Vector3 feet, Vector3 head, out Rect screenBox, out bool onScreen)
    {
        screenBox = default(Rect);
        onScreen = false;
        if (cam == null || ps == null)
        {
            return false;
        }

        // The height gets 0.12 m of headroom and is never below 1.55 m. Feet at y 0 and head at y
        // 1.8 give a height of 1.92 and a centre at y 0.96.
        float height = Mathf.Max(1.55f, head.y - feet.y + 0.12f);
        Vector3 center = feet + Vector3.up * (height * 0.5f);
        Vector3 extents = new Vector3(0.36f, height * 0.5f, 0.28f);
        Vector3[] corners =
        {
            center + new Vector3(-extents.x, -extents.y, -extents.z),
            center + new Vector3(extents.x, -extents.y, -extents.z),
            center + new Vector3(extents.x, -extents.y, extents.z),
            center + new Vector3(-extents.x, -extents.y, extents.z),
            center + new Vector3(-extents.x, extents.y, -extents.z),
            center + new Vector3(extents.x, extents.y, -extents.z),
            center + new Vector3(extents.x, extents.y, extents.z),
            center + new Vector3(-extents.x, extents.y, extents.z)
        };

        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;
        int projected = 0;

        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 point = cam.WorldToScreenPoint(corners[i]);
            // Corners at or behind 0.05 depth are left out, so a partly clipped target is boxed
            // from its remaining corners.
            if (point.z <= 0.05f)
            {
                continue;
            }

            projected++;
            // WorldToScreenPoint measures y from the bottom, while GUI measures it from the top.
            point.y = Screen.height - point.y;
            if (point.x < minX)
            {
                minX = point.x;
            }
            if (point.y < minY)
            {
                minY = point.y;
            }
            if (point.x > maxX)
            {
                maxX = point.x;
            }
            if (point.y > maxY)
            {
                maxY = point.y;
            }
        }

        if (projected == 0)
        {
            return false;
        }

        float padding = 2f;
        screenBox = Rect.MinMaxRect(minX - padding, minY - padding, maxX + padding, maxY + padding);
        // A box must be over 2 px in each direction and overlap the screen rectangle to count as
        // on screen.
        onScreen = screenBox.width > 2f && screenBox.height > 2f
            && screenBox.xMax > 0f && screenBox.yMax > 0f
            && screenBox.xMin < Screen.width && screenBox.yMin < Screen.height;
        return true;
    }

    /// <summary>
    /// Draws thick corner brackets plus a faint 1 px full outline at 35% of the colour's alpha.
    /// </summary>
    private static void DrawEspCornerBox2D(Rect r, Color color, float thickness, float cornerLen)
    {
        // Bracket length is capped at 45% of the width and 35% of the height. A corner length of
        // 12 on a 20 × 60 box gives min(12, 9, 21) = 9.
        float len = Mathf.Min(cornerLen, r.width * 0.45f, r.height * 0.35f);
        Vector2 topLeft = new Vector2(r.xMin, r.yMin);
        Vector2 topRight = new Vector2(r.xMax, r.yMin);
        Vector2 bottomLeft = new Vector2(r.xMin, r.yMax);
        Vector2 bottomRight = new Vector2(r.xMax, r.yMax);

        DrawLineGui(topLeft, topLeft + new Vector2(len, 0f), color, thickness);
        DrawLineGui(topLeft, topLeft + new Vector2(0f, len), color, thickness);
        DrawLineGui(topRight, topRight + new Vector2(-len, 0f), color, thickness);
        DrawLineGui(topRight, topRight + new Vector2(0f, len), color, thickness);
        DrawLineGui(bottomLeft, bottomLeft + new Vector2(len, 0f), color, thickness);
        DrawLineGui(bottomLeft, bottomLeft + new Vector2(0f, -len), color, thickness);
        DrawLineGui(bottomRight, bottomRight + new Vector2(-len, 0f), color, thickness);
        DrawLineGui(bottomRight, bottomRight + new Vector2(0f, -len), color, thickness);

        Color faint = new Color(color.r, color.g, color.b, color.a * 0.35f);
        DrawLineGui(topLeft, topRight, faint, 1f);
        DrawLineGui(topRight, bottomRight, faint, 1f);
        DrawLineGui(bottomRight, bottomLeft, faint, 1f);
        DrawLineGui(bottomLeft, topLeft, faint, 1f);
    }

    /// <summary>
    /// Fills from the bottom in proportion to health, with a colour lerped from red at empty to
    /// green at full. At 50 of 100 on an 80 px bar the fill is 40 px in the midpoint colour.
    /// </summary>
    private void DrawEspVerticalHealthBar(Rect r, int hp, int maxHp, bool showValue)
    {
        // A maximum of at least 1 keeps the division defined.
        maxHp = Mathf.Max(1, maxHp);
        hp = Mathf.Clamp(hp, 0, maxHp);
        float fraction = (float)hp / maxHp;
        float fillHeight = Mathf.Max(0f, r.height * fraction);

        DrawRectGui(r, new Color(0.08f, 0.08f, 0.1f, 0.88f));
        if (hp > 0)
        {
            // Any positive health shows at least 1 px of fill, so a nearly dead target still shows
            // a sliver.
            fillHeight = Mathf.Max(1f, fillHeight);
            Rect fill = new Rect(r.x, r.y + (r.height - fillHeight), r.width, fillHeight);
            Color fillColor = Color.Lerp(new Color(1f, 0.12f, 0.18f, 1f), new Color(0.12f, 0.95f, 0.35f, 1f), fraction);
            DrawRectGui(fill, fillColor);
        }

        DrawEspBarOutline(r, new Color(1f, 1f, 1f, 0.55f));
        if (showValue)
        {
            GUI.Label(new Rect(r.xMax + 3f, r.y + r.height * 0.5f - 10f, 36f, 20f), hp.ToString(), _espNickStyleSmall);
        }
    }

    /// <summary>
    /// Same layout as the health bar, with a fixed blue fill and a slightly more transparent
    /// background.
    /// </summary>
    private void DrawEspVerticalArmorBar(Rect r, int armor, int maxArmor, bool showValue)
    {
        maxArmor = Mathf.Max(1, maxArmor);
        armor = Mathf.Clamp(armor, 0, maxArmor);
        float fraction = (float)armor / maxArmor;
        float fillHeight = Mathf.Max(0f, r.height * fraction);

        DrawRectGui(r, new Color(0.08f, 0.08f, 0.1f, 0.75f));
        if (armor > 0)
        {
            fillHeight = Mathf.Max(1f, fillHeight);
            DrawRectGui(new Rect(r.x, r.y + (r.height - fillHeight), r.width, fillHeight), new Color(0.35f, 0.65f, 1f, 1f));
        }

        DrawEspBarOutline(r, new Color(0.75f, 0.85f, 1f, 0.55f));
        if (showValue)
        {
            GUI.Label(new Rect(r.xMax + 3f, r.y + r.height * 0.5f - 10f, 36f, 20f), armor.ToString(), _espNickStyleSmall);
        }
    }

    /// <summary>
    /// Draws four 1 px strips inside the rectangle's edges, so the outline never grows the bar.
    /// </summary>
    private static void DrawEspBarOutline(Rect r, Color color)
    {
        DrawRectGui(new Rect(r.x, r.y, r.width, 1f), color);
        DrawRectGui(new Rect(r.x, r.yMax - 1f, r.width, 1f), color);
        DrawRectGui(new Rect(r.x, r.y, 1f, r.height), color);
        DrawRectGui(new Rect(r.xMax - 1f, r.y, 1f, r.height), color);
    }

    /// <summary>
    /// Draws bone-to-bone lines from the third-person controller's skeleton when it is available,
    /// otherwise two segments along the body axis.
    /// </summary>
    private static void DrawEspSkeleton(Camera cam, PlayerStats ps, Color color)
    {
        PlayerThirdPersonController tpc = ps.PlayerThirdPersonController ?? ps.GetComponentInChildren<PlayerThirdPersonController>(true);
        if (tpc != null && tpc.TryGetEspSkeletonBones(
                out Transform head, out Transform neck, out Transform chest, out Transform hips,
                out Transform leftUpperArm, out Transform rightUpperArm, out Transform leftHand, out Transform rightHand,
                out Transform leftUpperLeg, out Transform rightUpperLeg, out Transform leftFoot, out Transform rightFoot))
        {
            // A missing neck falls back to the chest, and a missing chest to the hips, keeping the
            // spine chain connected.
            if (neck == null)
            {
                neck = chest;
            }
            if (chest == null)
            {
                chest = hips;
            }

            DrawEspWorldLine(cam, hips.position, chest.position, color, 2.2f);
            if (neck != null)
            {
                DrawEspWorldLine(cam, chest.position, neck.position, color, 2.2f);
            }
            DrawEspWorldLine(cam, neck != null ? neck.position : chest.position, head.position, color, 2.5f);

            // Each limb is drawn only when its upper bone exists, and its lower segment only when
            // its end bone also exists.
            if (leftUpperArm != null)
            {
                DrawEspWorldLine(cam, chest.position, leftUpperArm.position, color, 1.8f);
                if (leftHand != null)
                {
                    DrawEspWorldLine(cam, leftUpperArm.position, leftHand.position, color, 1.6f);
                }
            }

            if (rightUpperArm != null)
            {
                DrawEspWorldLine(cam, chest.position, rightUpperArm.position, color, 1.8f);
                if (rightHand != null)
                {
                    DrawEspWorldLine(cam, rightUpperArm.position, rightHand.position, color, 1.6f);
                }
            }

            if (leftUpperLeg != null)
            {
                DrawEspWorldLine(cam, hips.position, leftUpperLeg.position, color, 2f);
                if (leftFoot != null)
                {
                    DrawEspWorldLine(cam, leftUpperLeg.position, leftFoot.position, color, 1.8f);
                }
            }

            if (rightUpperLeg != null)
            {
                DrawEspWorldLine(cam, hips.position, rightUpperLeg.position, color, 2f);
                if (rightFoot != null)
                {
                    DrawEspWorldLine(cam, rightUpperLeg.position, rightFoot.position, color, 1.8f);
                }
            }

            return;
        }

        ResolveEspBodyPoints(ps, out Vector3 feet, out Vector3 top);
        // The torso point sits 62% of the way up; feet at 0 and top at 1.8 put it at 1.116.
        Vector3 torso = feet + Vector3.up * (top.y - feet.y) * 0.62f;
        DrawEspWorldLine(cam, feet, torso, color, 2f);
        DrawEspWorldLine(cam, torso, top, color, 2.5f);
    }

    /// <summary>
    /// Drops the whole line when either end is behind the camera rather than clipping it, since a
    /// mirrored projection would draw a wrong line.
    /// </summary>
    private static void DrawEspWorldLine(Camera cam, Vector3 a, Vector3 b, Color color, float width)
    {
        Vector3 screenA = cam.WorldToScreenPoint(a);
        Vector3 screenB = cam.WorldToScreenPoint(b);
        if (screenA.z < 0f || screenB.z < 0f)
        {
            return;
        }

        screenA.y = Screen.height - screenA.y;
        screenB.y = Screen.height - screenB.y;
        DrawLineGui(screenA, screenB, color, width);
    }

    /// <summary>
    /// Runs from 4 px above the bottom centre of the screen to the target's feet at 55% of the
    /// colour's alpha.
    /// </summary>
    private static void DrawEspSnapline(Vector3 feet, Camera cam, Color color)
    {
        Vector3 screen = cam.WorldToScreenPoint(feet);
        if (screen.z < 0f)
        {
            return;
        }

        screen.y = Screen.height - screen.y;
        DrawLineGui(
            new Vector2(Screen.width * 0.5f, Screen.height - 4f),
            new Vector2(screen.x, screen.y),
            new Color(color.r, color.g, color.b, color.a * 0.55f),
            1.5f);
    }

    /// <summary>
    /// Draws a triangle at the edge of a rectangle inset 42 px from the screen border, pointing
    /// toward the target.
    /// </summary>
    private static void DrawEspOffscreenArrow(Camera cam, Vector3 worldPos, Color color)
    {
        Vector3 screen = cam.WorldToScreenPoint(worldPos);
        Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Vector2 dir;
        if (screen.z < 0f)
        {
            // Behind the camera the projection is mirrored, so the point is mirrored about the
            // centre before the direction is taken. GUI y grows downward, so y is flipped.
            dir = new Vector2(center.x - screen.x, screen.y - center.y);
        }
        else
        {
            // This direction is already in GUI orientation: a point below centre in bottom-up
            // screen space gets a positive y.
            dir = new Vector2(screen.x - center.x, center.y - screen.y);
        }

        // Under 1 px from centre there is no usable direction, and normalizing a zero vector would
        // give nothing to draw.
        if (dir.sqrMagnitude < 1f)
        {
            return;
        }

        dir.Normalize();
        float margin = 42f;
        float halfWidth = Screen.width * 0.5f - margin;
        float halfHeight = Screen.height * 0.5f - margin;
        // Scales the unit direction until it meets the inset rectangle. On 1920 × 1080 the half
        // extents are 918 and 498, so direction (1, 0) places the base 918 px right of centre.
        float scale = 1f / Mathf.Max(Mathf.Abs(dir.x) / halfWidth, Mathf.Abs(dir.y) / halfHeight);

        Vector2 basePoint = center + dir * scale;
        // The tip is 10 px beyond the base, and the base corners lie 6 px either side along the
        // perpendicular.
        Vector2 tip = basePoint + dir * 10f;
        Vector2 left = basePoint + new Vector2(-dir.y, dir.x) * 6f;
        Vector2 right = basePoint + new Vector2(dir.y, -dir.x) * 6f;

        DrawLineGui(left, tip, color, 2.5f);
        DrawLineGui(tip, right, color, 2.5f);
        DrawLineGui(left, right, color, 2f);
    }

    /// <summary>
    /// Caches raycast results per instance ID for 0.15 s of unscaled time, so pausing or slowing
    /// the game's time scale does not freeze the cache.
    /// </summary>
    private bool IsEspTargetVisibleCached(Camera cam, PlayerStats ps)
    {
        if (cam == null || ps == null)
        {
            return true;
        }

        if (WallhackActive)
        {
            return true;
        }

        int id = ps.GetInstanceID();
        float now = Time.unscaledTime;
        if (_espVisCache.TryGetValue(id, out var cached) && now < cached.Item2)
        {
            return cached.Item1;
        }

        bool visible = IsEspTargetVisible(cam, ps);
        _espVisCache[id] = (visible, now + 0.15f);

        // Once the cache holds more than 48 entries, all expired ones are removed after the new
        // entry is stored.
        if (_espVisCache.Count > 48)
        {
            List<int> expired = new List<int>();
            foreach (var pair in _espVisCache)
            {
                if (now >= pair.Value.Item2)
                {
                    expired.Add(pair.Key);
                }
            }

            for (int i = 0; i < expired.Count; i++)
            {
                _espVisCache.Remove(expired[i]);
            }
        }

        return visible;
    }

    /// <summary>
    /// Casts a ray from the camera toward the head against all layers, ignoring triggers. The
    /// target is visible when nothing is hit, or when the first hit belongs to that same player.
    /// </summary>
    private static bool IsEspTargetVisible(Camera cam, PlayerStats ps)
    {
        if (cam == null || ps == null)
        {
            return true;
        }

        if (WallhackActive)
        {
            return true;
        }

        ResolveEspBodyPoints(ps, out Vector3 feet, out Vector3 head);
        Vector3 origin = cam.transform.position;
        Vector3 delta = head - origin;
        float distance = delta.magnitude;
        if (distance < 0.05f)
        {
            return true;
        }

        // The ray stops 0.05 m short so the end point itself does not count as a hit.
        if (!Physics.Raycast(origin, delta / distance, out RaycastHit hit, distance - 0.05f, ~0, QueryTriggerInteraction.Ignore))
        {
            return true;
        }

        return hit.collider != null && hit.collider.GetComponentInParent<PlayerStats>() == ps;
    }

    /// <summary>
    /// Bot status takes priority over team. An occluded target's colour is multiplied channel by
    /// channel by EspOccludedTint, so red (1, 0, 0, 1) with a tint of (0.5, 0.5, 0.5, 0.6) becomes
    /// (0.5, 0, 0, 0.6).
    /// </summary>
    private static Color ResolveEspColor(PlayerStats ps, PlayerStats local, bool visible)
    {
        Color baseColor;
        if (ps.IsClientBot)
        {
            baseColor = EspBotColor;
        }
        else if (ps.PlayerTeam != default && ps.PlayerTeam == local.PlayerTeam)
        {
            baseColor = EspAllyColor;
        }
        else
        {
            baseColor = EspEnemyColor;
        }

        if (visible || WallhackActive)
        {
            return baseColor;
        }

        return new Color(
            baseColor.r * EspOccludedTint.r,
            baseColor.g * EspOccludedTint.g,
            baseColor.b * EspOccludedTint.b,
            baseColor.a * EspOccludedTint.a);
    }

    private static string GetEspPlayerNick(PlayerStats ps)
    {
        // The cast to object is a plain reference check; the later ps == null uses Unity's
        // overloaded equality, so a destroyed component also yields "?".
        if ((object)ps != null && ps.PlayerPhotonView?.owner != null)
        {
            string nick = ps.PlayerPhotonView.owner.NickName;
            if (!string.IsNullOrEmpty(nick))
            {
                return nick;
            }
        }

        if (ps == null)
        {
            return "?";
        }

        // Without a network nickname, the GameObject name is shown instead.
        return ps.name;
    }

    /// <summary>
    /// Marks live thrown grenades with tinted rings and fuse timers, and active smoke clouds with
    /// rings and remaining lifetime.
    /// </summary>
    private void DrawDevGrenadeOverlay()
    {
        Camera cam = Camera.main;
        if (!IsGrenadeOverlayActive || !MultiplayerNetwork.inRoom || cam == null)
        {
            return;
        }

        // Builds the ring texture and label style on first use, before any draw reads them.
        EnsureGrenadeOverlayStyles();

        foreach (ThrownGrenade grenade in ThrownGrenadeRegistry.Active)
        {
            if (grenade == null || grenade.HasDetonated)
            {
                continue;
            }

            Vector3 screen = cam.WorldToScreenPoint(grenade.transform.position);
            // Grenades behind the camera or more than 40 px outside the screen are skipped.
            if (screen.z <= 0f || screen.x < -40f || screen.x > Screen.width + 40f || screen.y < -40f || screen.y > Screen.height + 40f)
            {
                continue;
            }

            // Ring radius shrinks with depth. Depth 10 gives 36 px; depth 2 or less gives 180,
            // which is clamped to 72.
            float radius = Mathf.Clamp(360f / Mathf.Max(2f, screen.z), 22f, 72f);
            Rect circle = new Rect(screen.x - radius, Screen.height - screen.y - radius, radius * 2f, radius * 2f);
            Color tint = GrenadeColor(grenade.Kind);
            // GUI.color is restored afterwards so the tint does not leak into later GUI calls.
            Color previousColor = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(circle, _grenadeCircleTexture, ScaleMode.StretchToFill, true);
            GUI.color = previousColor;

            if (GrenadeOverlayLabels)
            {
                // Shows seconds until EstimatedDetonationAt, floored at zero, or "LIVE" when no
                // estimate is set.
                string timer = grenade.EstimatedDetonationAt > 0f
                    ? Mathf.Max(0f, grenade.EstimatedDetonationAt - Time.time).ToString("0.0") + "s"
                    : "LIVE";
                string label = GrenadeKindLabel(grenade.Kind) + " " + timer;
                GUI.Label(new Rect(circle.x - 24f, circle.yMax + 2f, circle.width + 48f, 22f), label, _grenadeOverlayLabelStyle);
            }
        }

        foreach (PlayerStats.SmokeCloudInfo smoke in PlayerStats.GetActiveSmokeClouds())
        {
            Vector3 screen = cam.WorldToScreenPoint(smoke.position);
            if (screen.z <= 0f)
            {
                continue;
            }

            // Smoke rings use 220 / depth clamped to 30–90 px and are culled only when behind the
            // camera.
            float radius = Mathf.Clamp(220f / Mathf.Max(2f, screen.z), 30f, 90f);
            Rect circle = new Rect(screen.x - radius, Screen.height - screen.y - radius, radius * 2f, radius * 2f);
            Color previousColor = GUI.color;
            GUI.color = new Color(0.45f, 0.8f, 1f, 0.7f);
            GUI.DrawTexture(circle, _grenadeCircleTexture, ScaleMode.StretchToFill, true);
            GUI.color = previousColor;

            if (GrenadeOverlayLabels)
            {
                GUI.Label(
                    new Rect(circle.x - 30f, circle.yMax + 2f, circle.width + 60f, 26f),
                    "SMOKE " + Mathf.Max(0f, smoke.expiresAt - Time.time).ToString("0.0") + "s",
                    _grenadeOverlayLabelStyle);
            }
        }
    }

    /// <summary>
    /// Creates each shared resource only when it is still null, so repeated calls are cheap.
    /// </summary>
    private static void EnsureGrenadeOverlayStyles()
    {
        if (_grenadeCircleTexture == null)
        {
            const int size = 64;
            _grenadeCircleTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _grenadeCircleTexture.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - 31.5f;
                    float dy = y - 31.5f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // A white ring whose alpha peaks at radius 23.94 from the pixel centre (31.5,
                    // 31.5) and fades to zero 2.2 px away on either side. A distance of 25.04
                    // gives alpha 0.5.
                    float alpha = Mathf.Clamp01(1f - Mathf.Abs(dist - 23.94f) / 2.2f);
                    _grenadeCircleTexture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Uploads the pixels without mipmaps and marks the texture no longer readable.
            _grenadeCircleTexture.Apply(false, true);
        }

        if (_grenadeOverlayLabelStyle == null)
        {
            // Copying GUI.skin.label requires a GUI context, so this must run during OnGUI.
            _grenadeOverlayLabelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 12,
                fontStyle = FontStyle.Bold
            };
            _grenadeOverlayLabelStyle.normal.textColor = Color.white;
        }
    }

    /// <summary>
    /// Kinds other than HE, Flash and Smoke are drawn white.
    /// </summary>
    private static Color GrenadeColor(GrenadeKind kind)
    {
        switch (kind)
        {
            case GrenadeKind.HE:
                return new Color(1f, 0.25f, 0.12f, 0.9f);
            case GrenadeKind.Flash:
                return new Color(1f, 0.9f, 0.25f, 0.9f);
            case GrenadeKind.Smoke:
                return new Color(0.65f, 0.8f, 1f, 0.9f);
            default:
                return new Color(1f, 1f, 1f, 0.9f);
        }
    }

    private static string GrenadeKindLabel(GrenadeKind kind)
    {
        switch (kind)
        {
            case GrenadeKind.HE:
                return "HE";
            case GrenadeKind.Flash:
                return "FLASH";
            case GrenadeKind.Smoke:
                return "SMOKE";
            default:
                // Kinds without an explicit label fall back to their enum name in upper case.
                return kind.ToString().ToUpperInvariant();
        }
    }
}

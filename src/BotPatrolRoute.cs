/*
 * Scene component that holds an ordered set of waypoint transforms for bots to patrol; enabled
 * instances register themselves in a static list. Static methods choose a route for a bot by team
 * and distance and remember that choice. They also keep the bot's current waypoint index in
 * dictionaries keyed by bot player id, and return the next world point, snapped to the NavMesh
 * unless the route uses manual waypoints. A bot id of 0 is never recorded, so such callers get a
 * slot-based index on each call with no progress kept. Disabling a route drops every bot
 * assignment to it.
 */
using System.Collections.Generic;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using UnityEngine.AI;

public class BotPatrolRoute : MonoBehaviour
{
    public enum RouteTeam
    {
        Any,
        Red,
        Blue
    }

    private static readonly List<BotPatrolRoute> Routes = new List<BotPatrolRoute>();
    /// <summary>
    /// The waypoint index each bot should head to next; when a bot has no entry, ResolveIndex picks
    /// a seeded start.
    /// </summary>
    private static readonly Dictionary<int, int> WaypointByBot = new Dictionary<int, int>();
    /// <summary>
    /// Sticky route assignment, reused by GetRouteForBot while the route stays usable.
    /// </summary>
    private static readonly Dictionary<int, BotPatrolRoute> RouteByBot = new Dictionary<int, BotPatrolRoute>();

    [SerializeField] private RouteTeam team = RouteTeam.Any;
    /// <summary>
    /// Array order is patrol order; a null entry resolves to this route's own position.
    /// </summary>
    [SerializeField] private Transform[] points;
    /// <summary>
    /// When true, advancing past the last point wraps to 0; when false, it stops at the last point.
    /// </summary>
    [SerializeField] private bool loop = true;
    [SerializeField] private Color gizmoColor = new Color(1f, 0.7f, 0.2f, 0.9f);
    /// <summary>
    /// Distance at which a waypoint counts as reached; it is compared squared.
    /// </summary>
    [SerializeField] private float reachRadius = 2.2f;
    [SerializeField] private bool snapWaypointsToNavMesh = true;

    /// <summary>true — бот идёт по Transform-точкам без слома навмеша в центре квадрата.</summary>
    public bool UsesManualWaypoints => !snapWaypointsToNavMesh;

    private void OnEnable()
    {
        if (!Routes.Contains(this))
            Routes.Add(this);
    }

    private void OnDisable()
    {
        Routes.Remove(this);

        // Keys are collected first because the dictionary cannot be modified while it is being
        // enumerated.
        List<int> toRemove = new List<int>();
        foreach (KeyValuePair<int, BotPatrolRoute> pair in RouteByBot)
        {
            if (pair.Value == this)
                toRemove.Add(pair.Key);
        }

        for (int i = 0; i < toRemove.Count; i++)
        {
            RouteByBot.Remove(toRemove[i]);
            WaypointByBot.Remove(toRemove[i]);
        }
    }

    public static void ClearAllProgress()
    {
        WaypointByBot.Clear();
        RouteByBot.Clear();
    }

    public static void ClearBotProgress(int botPlayerId)
    {
        WaypointByBot.Remove(botPlayerId);
        RouteByBot.Remove(botPlayerId);
    }

    /// <summary>
    /// Moves the bot one waypoint past its current index whatever its distance, and stores that
    /// index. Returns false when the point is near the origin, or when it lies within 0.8 of the
    /// bot, as happens on a non-looping route stuck at its last point.
    /// </summary>
    public static bool ForceAdvanceAndGetNext(MultiplayerTeams.Team botTeam, int botPlayerId, int slot, Vector3 from, out Vector3 point)
    {
        point = Vector3.zero;
        BotPatrolRoute route = GetRouteForBot(botTeam, botPlayerId, slot, from, Vector3.zero);
        if (route == null)
            return TryGetNextPoint(botTeam, botPlayerId, slot, from, out point);

        int idx = route.ResolveIndex(botPlayerId, slot);
        int next = route.AdvanceIndex(idx);
        if (botPlayerId != 0)
            WaypointByBot[botPlayerId] = next;

        point = route.GetWaypointWorld(next);
        point = route.SnapWaypoint(point);
        if (point.sqrMagnitude <= 0.01f)
            return false;

        // Если точка совпадает с текущей позицией, считаем что маршрут исчерпан.
        return (from - point).sqrMagnitude >= 0.8f * 0.8f;
    }

    /// <summary>
    /// Returns a route waypoint only when the detour is reasonable. Waypoints already within
    /// reachRadius of the bot are skipped, advancing at most points.Length times.
    /// </summary>
    public static bool TryGetNextPointToward(MultiplayerTeams.Team botTeam, int botPlayerId, int slot, Vector3 from, Vector3 target, out Vector3 point)
    {
        point = Vector3.zero;
        if (target.sqrMagnitude < 0.01f)
            return false;

        BotPatrolRoute route = GetRouteForBot(botTeam, botPlayerId, slot, from, target);
        if (route == null)
            return false;
        // Within reachRadius times √2 of the target, no waypoint is offered.
        if ((from - target).sqrMagnitude < route.reachRadius * route.reachRadius * 2f)
            return false;

        int idx = route.ResolveIndex(botPlayerId, slot);
        for (int attempt = 0; attempt < route.points.Length; attempt++)
        {
            Vector3 wp = route.GetWaypointWorld(idx);
            if ((from - wp).sqrMagnitude > route.reachRadius * route.reachRadius)
                break;
            int advanced = route.AdvanceIndex(idx);
            // A non-looping route at its last point cannot advance further.
            if (advanced == idx)
                break;
            idx = advanced;
        }

        point = route.GetWaypointWorld(idx);
        float throughDistance = Vector3.Distance(from, point) + Vector3.Distance(point, target);
        // Snapped routes are rejected when going through the point exceeds 1.35 times the direct
        // distance, measured before snapping. Example: with a direct distance of 10, a path of 6 +
        // 7 = 13 passes and 6 + 8 = 14 fails.
        if (!route.UsesManualWaypoints && throughDistance > Vector3.Distance(from, target) * 1.35f)
            return false;

        point = route.SnapWaypoint(point);
        if (botPlayerId != 0)
            WaypointByBot[botPlayerId] = idx;
        return point.sqrMagnitude > 0.01f;
    }

    public static bool TryGetNextPoint(MultiplayerTeams.Team botTeam, Vector3 from, out Vector3 point)
    {
        return TryGetNextPoint(botTeam, 0, 0, from, out point);
    }

    /// <summary>
    /// Returns true whenever a route is found. Once the bot is within reachRadius of the current
    /// point, it stores the next index so the following call returns the next waypoint.
    /// </summary>
    public static bool TryGetNextPoint(MultiplayerTeams.Team botTeam, int botPlayerId, int slot, Vector3 from, out Vector3 point)
    {
        BotPatrolRoute route = GetRouteForBot(botTeam, botPlayerId, slot, from, Vector3.zero);
        if (route == null)
        {
            point = Vector3.zero;
            return false;
        }

        int idx = route.ResolveIndex(botPlayerId, slot);
        point = route.GetWaypointWorld(idx);
        point = route.SnapWaypoint(point);

        if (botPlayerId != 0)
        {
            float arriveSqr = route.reachRadius * route.reachRadius;
            if ((from - point).sqrMagnitude <= arriveSqr)
                WaypointByBot[botPlayerId] = route.AdvanceIndex(idx);
        }
        return true;
    }

    /// <summary>
    /// Reuses the bot's stored route while it is active, matches the team and has points. Otherwise
    /// each candidate is scored: with a target, by the squared distance from its last point to the
    /// target plus 0.15 times the squared distance from its start to the bot; without a target, by
    /// that squared start distance alone.
    /// </summary>
    private static BotPatrolRoute GetRouteForBot(MultiplayerTeams.Team botTeam, int botPlayerId, int slot, Vector3 from, Vector3 target)
    {
        BotPatrolRoute fixedRoute;
        if (botPlayerId != 0 && RouteByBot.TryGetValue(botPlayerId, out fixedRoute) && fixedRoute != null &&
            fixedRoute.isActiveAndEnabled && fixedRoute.Matches(botTeam) && fixedRoute.HasAnyPoint())
        {
            return fixedRoute;
        }

        BotPatrolRoute best = null;
        // Маршруты подбираем по стартовой точке: они часто стоят в разных сторонах.
        float bestScore = float.MaxValue;

        for (int i = 0; i < Routes.Count; i++)
        {
            BotPatrolRoute route = Routes[i];
            if (route == null || !route.isActiveAndEnabled || !route.Matches(botTeam) || !route.HasAnyPoint())
                continue;

            Vector3 start = route.GetWaypointWorld(route.ResolveIndex(botPlayerId, slot));
            float score = target.sqrMagnitude > 0.01f
                ? route.DistanceEndTo(target) + (start - from).sqrMagnitude * 0.15f
                : (start - from).sqrMagnitude;
            if (score < bestScore)
            {
                bestScore = score;
                best = route;
            }
        }

        if (botPlayerId != 0 && best != null)
        {
            RouteByBot[botPlayerId] = best;
            // A newly assigned route restarts from a seeded start index.
            WaypointByBot.Remove(botPlayerId);
        }

        return best;
    }

    /// <summary>
    /// A stored index is clamped in case the points array has shrunk. Otherwise a bot gets a seeded
    /// start, and id 0 uses |slot| mod length. Callers check HasAnyPoint first, since the length
    /// must be nonzero.
    /// </summary>
    private int ResolveIndex(int botPlayerId, int slot)
    {
        int idx;
        if (botPlayerId != 0 && WaypointByBot.TryGetValue(botPlayerId, out idx))
            return Mathf.Clamp(idx, 0, points.Length - 1);
        if (botPlayerId != 0)
            return BotNavVariety.PatrolStartIndex(botPlayerId, slot, points.Length);
        return Mathf.Abs(slot) % points.Length;
    }

    private bool Matches(MultiplayerTeams.Team botTeam)
    {
        if (team == RouteTeam.Any)
            return true;
        if (team == RouteTeam.Red)
            return botTeam == MultiplayerTeams.Team.red;
        return team == RouteTeam.Blue && botTeam == MultiplayerTeams.Team.blue;
    }

    private bool HasAnyPoint()
    {
        return points != null && points.Length > 0;
    }

    private int AdvanceIndex(int current)
    {
        if (!HasAnyPoint())
            return 0;
        if (loop)
            return (current + 1) % points.Length;
        // Example with 4 points: index 3 stays 3 here, whereas a looping route gives 0.
        return Mathf.Min(points.Length - 1, current + 1);
    }

    private Vector3 GetWaypointWorld(int idx)
    {
        if (!HasAnyPoint())
            return transform.position;
        idx = Mathf.Clamp(idx, 0, points.Length - 1);
        Transform waypoint = points[idx];
        return waypoint != null ? waypoint.position : transform.position;
    }

    private float DistanceEndTo(Vector3 target)
    {
        if (!HasAnyPoint())
            return float.MaxValue;
        // Always measured from the last array entry, even on looping routes.
        return (GetWaypointWorld(points.Length - 1) - target).sqrMagnitude;
    }

    private static bool SnapNav(Vector3 raw, out Vector3 snapped)
    {
        NavMeshHit hit;
        // Searches within 12 units in all areas using the default agent type, not the filter built
        // in BotNavVariety.
        if (NavMesh.SamplePosition(raw, out hit, 12f, NavMesh.AllAreas))
        {
            snapped = hit.position;
            return true;
        }

        snapped = raw;
        return false;
    }

    private Vector3 SnapWaypoint(Vector3 raw)
    {
        if (!snapWaypointsToNavMesh)
            return raw;

        Vector3 snapped;
        return SnapNav(raw, out snapped) ? snapped : raw;
    }

    /// <summary>
    /// True only when the bot's assigned route uses manual waypoints and the goal lies within 0.1
    /// of one of them. This lets callers recognise goals taken unsnapped from such a route.
    /// </summary>
    public static bool IsManualRouteGoal(int botPlayerId, Vector3 goal)
    {
        BotPatrolRoute route;
        if (goal.sqrMagnitude < 0.01f || !RouteByBot.TryGetValue(botPlayerId, out route) ||
            route == null || !route.isActiveAndEnabled || route.points == null || !route.UsesManualWaypoints)
        {
            return false;
        }

        for (int i = 0; i < route.points.Length; i++)
        {
            if ((route.GetWaypointWorld(i) - goal).sqrMagnitude <= 0.01f)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Draws a line from the route's own transform through each non-null point, closing back to the
    /// first point when looping.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (points == null || points.Length == 0)
            return;

        Gizmos.color = gizmoColor;
        Vector3 prev = transform.position;
        for (int i = 0; i < points.Length; i++)
        {
            Transform t = points[i];
            if (t == null)
                continue;

            Gizmos.DrawSphere(t.position, 0.22f);
            Gizmos.DrawLine(prev, t.position);
            prev = t.position;
        }

        if (loop && points[0] != null && prev != points[0].position)
            Gizmos.DrawLine(prev, points[0].position);
    }
}

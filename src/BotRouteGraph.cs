/*
 * Bot waypoint graph: the nodes are this component's child transforms, addressed by child index,
 * and the edges are serialized index pairs, some marked as jumps. TryGetNextWaypoint asks every
 * active graph that matches the bot's team for the first step of a shortest path from the bot to
 * the goal, and keeps the cheapest answer. Each graph maps both endpoints to their nearest child
 * nodes and runs Dijkstra's algorithm over per-instance scratch arrays, which EnsureBuffers keeps
 * sized to the child count. Selected graphs draw node tiles and jump arcs as gizmos.
 */
using System.Collections.Generic;
using TallaFen.TS.Multiplayer;
using UnityEngine;

/// <summary>
/// Полигональный навграф поверх стандартного NavMesh.
/// Точки-дочерние объекты — носки плиток без бортиков; линии задают допустимые проходы,
/// включая прыжки между плоскостями разной высоты.
/// </summary>
public sealed class BotRouteGraph : MonoBehaviour
{
    public enum RouteTeam
    {
        Any,
        Red,
        Blue
    }

    [System.Serializable]
    public sealed class Edge
    {
        /// <summary>
        /// Child indices; edges that are out of range or self-looping are skipped wherever edges
        /// are read.
        /// </summary>
        public int from;
        public int to;
        /// <summary>
        /// Jump edges add jumpCost to their length, and the first step reports a jump.
        /// </summary>
        public bool jump;
        /// <summary>
        /// When false, the edge can only be traversed from `from` to `to`.
        /// </summary>
        public bool bidirectional = true;
    }

    private static readonly List<BotRouteGraph> ActiveGraphs = new List<BotRouteGraph>();

    [SerializeField] private RouteTeam team = RouteTeam.Any;
    [SerializeField, Min(0.35f)] private float reachRadius = 1.1f;
    [SerializeField, Min(0f)] private float jumpCost = 1.5f;
    [SerializeField, Min(0.5f)] private float walkableTileSize = 2.5f;
    [SerializeField] private List<Edge> edges = new List<Edge>();

    /// <summary>
    /// Scratch state for the search; TryGetFirstStep resets the first count entries before each
    /// run.
    /// </summary>
    private float[] _distance;
    private int[] _previousNode;
    private int[] _previousEdge;
    private bool[] _visited;

    /// <summary>
    /// Clamped again here, so serialized values below 0.35 never leak out.
    /// </summary>
    public float ReachRadius => Mathf.Max(0.35f, reachRadius);
    /// <summary>
    /// Adding or removing children changes this count, and EnsureBuffers reallocates when it
    /// differs.
    /// </summary>
    public int NodeCount => transform.childCount;
    public List<Edge> Edges => edges;

    private void OnEnable()
    {
        if (!ActiveGraphs.Contains(this))
            ActiveGraphs.Add(this);
    }

    private void OnDisable()
    {
        ActiveGraphs.Remove(this);
    }

    private void OnValidate()
    {
        reachRadius = Mathf.Max(0.35f, reachRadius);
        jumpCost = Mathf.Max(0f, jumpCost);
        EnsureBuffers();
    }

    /// <summary>
    /// Only red and blue bots are served. Graphs are scanned from the end so that destroyed entries
    /// can be removed in place. On equal cost the graph found first, the one with the higher list
    /// index, wins. The arrival radius is that graph's ReachRadius.
    /// </summary>
    public static bool TryGetNextWaypoint(MultiplayerTeams.Team botTeam, Vector3 from, Vector3 goal,
        out Vector3 waypoint, out bool jump, out float arrivalRadius)
    {
        waypoint = Vector3.zero;
        jump = false;
        arrivalRadius = 0f;
        if (botTeam != MultiplayerTeams.Team.red && botTeam != MultiplayerTeams.Team.blue)
            return false;

        BotRouteGraph best = null;
        Vector3 bestWaypoint = Vector3.zero;
        bool bestJump = false;
        float bestReach = 0f;
        float bestCost = float.PositiveInfinity;

        for (int i = ActiveGraphs.Count - 1; i >= 0; i--)
        {
            BotRouteGraph graph = ActiveGraphs[i];
            if (graph == null || !graph.isActiveAndEnabled || !graph.Matches(botTeam))
            {
                if (graph == null)
                    ActiveGraphs.RemoveAt(i);
                continue;
            }

            Vector3 candidate;
            bool candidateJump;
            float candidateCost;
            if (!graph.TryGetFirstStep(from, goal, out candidate, out candidateJump, out candidateCost))
                continue;

            float cost = candidateCost;
            if (cost >= bestCost)
                continue;

            bestCost = cost;
            best = graph;
            bestWaypoint = candidate;
            bestJump = candidateJump;
            bestReach = graph.ReachRadius;
        }

        if (best == null)
            return false;

        waypoint = bestWaypoint;
        jump = bestJump;
        arrivalRadius = bestReach;
        return true;
    }

    private bool TryGetFirstStep(Vector3 from, Vector3 goal, out Vector3 waypoint, out bool jump, out float routeCost)
    {
        waypoint = Vector3.zero;
        jump = false;
        routeCost = float.PositiveInfinity;

        int count = NodeCount;
        // A path needs at least two nodes and at least one edge.
        if (count < 2 || edges == null || edges.Count == 0)
            return false;

        EnsureBuffers();
        int start = FindNearestNode(from);
        int end = FindNearestNode(goal);
        if (start < 0 || end < 0)
            return false;

        for (int i = 0; i < count; i++)
        {
            _distance[i] = float.PositiveInfinity;
            _previousNode[i] = -1;
            _previousEdge[i] = -1;
            _visited[i] = false;
        }
        _distance[start] = 0f;

        // Dijkstra's algorithm with a linear scan for the cheapest unvisited node. It stops once
        // that node is the end, whose distance is then final.
        for (int pass = 0; pass < count; pass++)
        {
            int node = -1;
            float nodeDistance = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                // The strict comparison means nodes still at infinity are never chosen, so the
                // loop ends once the reachable nodes are exhausted.
                if (_visited[i] || _distance[i] >= nodeDistance)
                    continue;
                node = i;
                nodeDistance = _distance[i];
            }
            if (node < 0 || node == end)
                break;
            _visited[node] = true;

            for (int edgeIndex = 0; edgeIndex < edges.Count; edgeIndex++)
            {
                Edge edge = edges[edgeIndex];
                if (!IsValidEdge(edge, count))
                    continue;

                int next;
                if (edge.from == node)
                    next = edge.to;
                else if (edge.bidirectional && edge.to == node)
                    next = edge.from;
                else
                    continue;

                // Edge length is the straight distance between node positions plus jumpCost for
                // jumps. Example: nodes 3 apart with jumpCost 1.5 cost 4.5.
                float length = Vector3.Distance(GetNodePosition(node), GetNodePosition(next)) + (edge.jump ? jumpCost : 0f);
                float alt = nodeDistance + length;
                if (alt >= _distance[next])
                    continue;

                _distance[next] = alt;
                _previousNode[next] = node;
                _previousEdge[next] = edgeIndex;
            }
        }

        // When both ends map to the same node, the bot heads straight for the goal at
        // direct-distance cost.
        if (start == end)
        {
            waypoint = goal;
            routeCost = Vector3.Distance(from, goal);
            return true;
        }

        if (float.IsInfinity(_distance[end]) || float.IsNaN(_distance[end]))
            return false;

        // Walks predecessors back from the end until reaching the node whose predecessor is start;
        // that node is the first hop.
        int nextNode = end;
        int previous = _previousNode[nextNode];
        while (previous >= 0 && previous != start)
        {
            nextNode = previous;
            previous = _previousNode[nextNode];
        }
        if (previous != start)
            return false;

        Vector3 startPosition = GetNodePosition(start);
        Vector3 waypointPosition = GetNodePosition(nextNode);
        float startDistance = Vector3.Distance(from, startPosition);
        // When the bot is farther from the start node than max(2 × ReachRadius, 2.5), it is sent
        // to the start node first. Example: ReachRadius 1.1 gives 2.5, and ReachRadius 2 gives 4.
        if (startDistance > Mathf.Max(ReachRadius * 2f, 2.5f))
        {
            waypoint = startPosition;
            routeCost = startDistance + _distance[end];
            return true;
        }

        int firstEdgeIndex = _previousEdge[nextNode];
        if (firstEdgeIndex < 0 || firstEdgeIndex >= edges.Count || !IsValidEdge(edges[firstEdgeIndex], count))
            return false;
        Edge firstEdge = edges[firstEdgeIndex];
        waypoint = waypointPosition;
        // A jump is reported only when the bot stands within 0.9 × ReachRadius of the start node,
        // so it does not take off early.
        jump = firstEdge.jump && startDistance <= ReachRadius * 0.9f;
        // The cost adds the leg to the start node, the graph path and the final leg from the end
        // node to the goal.
        routeCost = startDistance + _distance[end] + Vector3.Distance(GetNodePosition(end), goal);
        return true;
    }

    /// <summary>
    /// Returns the child nearest by squared distance, ignoring edges; it gives -1 only when there
    /// are no children.
    /// </summary>
    private int FindNearestNode(Vector3 position)
    {
        int bestIndex = -1;
        float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < NodeCount; i++)
        {
            Transform node = transform.GetChild(i);
            if (node == null)
                continue;
            float distance = (node.position - position).sqrMagnitude;
            if (distance >= bestDistance)
                continue;
            bestIndex = i;
            bestDistance = distance;
        }
        return bestIndex;
    }

    private Vector3 GetNodePosition(int index)
    {
        // Has no bounds check; callers pass indices already validated against NodeCount.
        return transform.GetChild(index).position;
    }

    private bool Matches(MultiplayerTeams.Team botTeam)
    {
        return team == RouteTeam.Any ||
            (team == RouteTeam.Red && botTeam == MultiplayerTeams.Team.red) ||
            (team == RouteTeam.Blue && botTeam == MultiplayerTeams.Team.blue);
    }

    private static bool IsValidEdge(Edge edge, int nodeCount)
    {
        return edge != null &&
            edge.from >= 0 && edge.from < nodeCount &&
            edge.to >= 0 && edge.to < nodeCount &&
            edge.from != edge.to;
    }

    /// <summary>
    /// Reallocates only when the child count changes, so repeated searches allocate nothing.
    /// </summary>
    private void EnsureBuffers()
    {
        int count = NodeCount;
        if (_distance != null && _distance.Length == count)
            return;

        _distance = new float[count];
        _previousNode = new int[count];
        _previousEdge = new int[count];
        _visited = new bool[count];
    }

    private void OnDrawGizmosSelected()
    {
        int count = NodeCount;
        if (count == 0 || edges == null)
            return;

        for (int i = 0; i < count; i++)
        {
            Transform node = transform.GetChild(i);
            if (node == null)
                continue;
            Matrix4x4 previousMatrix = Gizmos.matrix;
            // Aligns the tile cube with the node's rotation, raised slightly so it is not hidden
            // in the surface.
            Gizmos.matrix = Matrix4x4.TRS(node.position + node.up * 0.025f, node.rotation, Vector3.one);
            Gizmos.color = new Color(0.08f, 0.9f, 0.28f, 0.2f);
            Gizmos.DrawCube(Vector3.zero, new Vector3(walkableTileSize, 0.025f, walkableTileSize));
            Gizmos.matrix = previousMatrix;
            Gizmos.color = new Color(1f, 0.55f, 0.08f, 0.9f);
            Gizmos.DrawSphere(node.position + node.up * 0.05f, 0.045f);
        }

        for (int edgeIndex = 0; edgeIndex < edges.Count; edgeIndex++)
        {
            Edge edge = edges[edgeIndex];
            // Only jump edges are drawn; bidirectional ones also get a fainter reverse arrow.
            if (!IsValidEdge(edge, count) || !edge.jump)
                continue;
            Vector3 a = GetNodePosition(edge.from) + Vector3.up * 0.12f;
            Vector3 b = GetNodePosition(edge.to) + Vector3.up * 0.12f;
            Color jumpColor = new Color(1f, 0.48f, 0.04f, 0.95f);
            DrawJumpArrow(a, b, jumpColor);
            if (edge.bidirectional)
                DrawJumpArrow(b, a, new Color(jumpColor.r, jumpColor.g, jumpColor.b, 0.55f));
        }
    }

    /// <summary>
    /// Draws a four-segment parabola whose midpoint rises 0.88 × 0.25 = 0.22 above the straight
    /// line, then a small arrowhead at `to`.
    /// </summary>
    private static void DrawJumpArrow(Vector3 from, Vector3 to, Color color)
    {
        Gizmos.color = color;
        Vector3 previous = from;
        Vector3 delta = to - from;
        if (delta.sqrMagnitude < 0.01f)
            return;

        for (int i = 1; i <= 4; i++)
        {
            float t = i / 4f;
            Vector3 arc = Vector3.Lerp(from, to, t) + Vector3.up * (0.88f * t * (1f - t));
            Gizmos.DrawLine(previous, arc);
            previous = arc;
        }

        Vector3 horizontal = Vector3.ProjectOnPlane(delta, Vector3.up).normalized;
        Vector3 side = Vector3.Cross(Vector3.up, horizontal).normalized;
        Vector3 back = to - horizontal * 0.16f;
        Gizmos.DrawLine(to, back + side * 0.08f);
        Gizmos.DrawLine(to, back - side * 0.08f);
    }
}

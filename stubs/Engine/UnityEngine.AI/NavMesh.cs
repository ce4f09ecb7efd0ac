// Stand-in of the Unity engine: NavMesh and its query types. There is no baked mesh: every
// point counts as on the mesh, so SamplePosition returns the given position, CalculatePath
// gives the straight path [start, end] (PathComplete), Raycast is never blocked and there is
// no edge. One agent type ("Humanoid", id 0) and the built-in areas are known.
using UnityEngine;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public int mask { get; set; }

        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }

        public int areaMask { get; set; }

        /// <summary>Area costs do not matter on the straight paths of the stand-in.</summary>
        public void SetAreaCost(int areaIndex, float cost)
        {
        }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }

        public float agentRadius { get; set; }

        public float agentHeight { get; set; }

        public float agentSlope { get; set; }

        public float agentClimb { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] Corners = new Vector3[0];

        public Vector3[] corners => (Vector3[])Corners.Clone();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            Corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }

        internal void SetStraight(Vector3 start, Vector3 end)
        {
            Corners = new[] { start, end };
            status = NavMeshPathStatus.PathComplete;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        private static readonly string[] AreaNames = { "Walkable", "Not Walkable", "Jump" };

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // A negative maxDistance is the only failure; any other distance returns the source
            // point itself, where Unity fails if no mesh lies within maxDistance.
            if (maxDistance < 0f)
            {
                hit = new NavMeshHit { position = new Vector3(Mathf.Infinity, Mathf.Infinity, Mathf.Infinity), distance = Mathf.Infinity };
                return false;
            }
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = 1, hit = true };
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null)
            {
                return false;
            }
            // The path is always the straight segment, whatever lies between and whatever areaMask
            // is; Unity's path follows the baked mesh and may be partial or fail.
            path.SetStraight(sourcePosition, targetPosition);
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) =>
            CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);

        /// <summary>Never blocked: false, and the hit lies at the target.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit
            {
                position = targetPosition,
                normal = Vector3.zero,
                distance = Vector3.Distance(sourcePosition, targetPosition),
                mask = 1,
                hit = false
            };
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter) =>
            Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);

        /// <summary>The mesh has no edge: false.</summary>
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = Mathf.Infinity };
            return false;
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, NavMeshQueryFilter filter) =>
            FindClosestEdge(sourcePosition, out hit, filter.areaMask);

        public static int GetAreaFromName(string areaName) => System.Array.IndexOf(AreaNames, areaName);

        public static int GetSettingsCount() => 1;

        public static NavMeshBuildSettings GetSettingsByIndex(int index) => GetSettingsByID(0);

        /// <summary>
        /// Any id, even an unknown one, gets the Humanoid settings with agentTypeID 0; Unity
        /// returns settings with agentTypeID -1 for an unknown id.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentTypeID = 0,
            agentRadius = 0.5f,
            agentHeight = 2f,
            agentSlope = 45f,
            agentClimb = 0.75f
        };

        public static string GetSettingsNameFromID(int agentTypeID) => agentTypeID == 0 ? "Humanoid" : null;
    }
}

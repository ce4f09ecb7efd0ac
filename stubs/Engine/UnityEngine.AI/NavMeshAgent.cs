// Stand-in of the Unity engine: NavMeshAgent. The agent follows the straight path to its
// destination: each frame (its Update, run by the frame loop) it moves at its speed toward the
// destination until it is within stoppingDistance, and writes the transform when updatePosition
// is set (turning it to face the way it moves when updateRotation is set). Off-mesh links are
// never met.
using UnityEngine;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance = 0,
        LowQualityObstacleAvoidance = 1,
        MedQualityObstacleAvoidance = 2,
        GoodQualityObstacleAvoidance = 3,
        HighQualityObstacleAvoidance = 4
    }

    public struct OffMeshLinkData
    {
        public bool valid { get; internal set; }

        public Vector3 startPos { get; internal set; }

        public Vector3 endPos { get; internal set; }
    }

    public class NavMeshAgent : MonoBehaviour
    {
        private Vector3 simulatedPosition;
        private bool positionInitialized;
        private bool hasDestination;
        private Vector3 destinationPoint;
        private Vector3 currentVelocity;
        private Vector3 desired;
        private bool updatePositionFlag = true;

        public int agentTypeID { get; set; }

        public int areaMask { get; set; } = NavMesh.AllAreas;

        public float speed { get; set; } = 3.5f;

        public float angularSpeed { get; set; } = 120f;

        public float acceleration { get; set; } = 8f;

        public float stoppingDistance { get; set; }

        public float baseOffset { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public bool isStopped { get; set; }

        public bool updatePosition
        {
            get { return updatePositionFlag; }
            set
            {
                if (value == updatePositionFlag)
                {
                    return;
                }
                if (value)
                {
                    if (positionInitialized && transform != null)
                    {
                        transform.position = simulatedPosition;
                    }
                }
                else if (transform != null)
                {
                    simulatedPosition = transform.position;
                    positionInitialized = true;
                }
                updatePositionFlag = value;
            }
        }

        public bool updateRotation { get; set; } = true;

        public bool autoBraking { get; set; } = true;

        public bool autoRepath { get; set; } = true;

        public bool autoTraverseOffMeshLink { get; set; } = true;

        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        /// <summary>
        /// Any active, enabled agent counts as on the mesh here; Unity requires the agent to be
        /// placed on a baked NavMesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;

        public bool isOnOffMeshLink => false;

        public OffMeshLinkData currentOffMeshLinkData => default;

        public bool pathPending => false;

        public bool hasPath => hasDestination;

        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;

        public Vector3 destination
        {
            get { return hasDestination ? destinationPoint : nextPosition; }
            set { SetDestination(value); }
        }

        public Vector3 nextPosition
        {
            get { return SimPosition; }
            set
            {
                simulatedPosition = value;
                positionInitialized = true;
                if (updatePosition && transform != null)
                {
                    transform.position = value;
                }
            }
        }

        public Vector3 steeringTarget => hasDestination ? destinationPoint : nextPosition;

        public float remainingDistance => hasDestination ? Vector3.Distance(nextPosition, destinationPoint) : 0f;

        public Vector3 velocity
        {
            get { return currentVelocity; }
            set { currentVelocity = value; }
        }

        public Vector3 desiredVelocity => desired;

        public NavMeshPath path
        {
            get
            {
                NavMeshPath p = new NavMeshPath();
                if (hasDestination)
                {
                    p.SetStraight(nextPosition, destinationPoint);
                }
                return p;
            }
        }

        private Vector3 SimPosition
        {
            get
            {
                if ((updatePosition || !positionInitialized) && transform != null)
                {
                    return transform.position;
                }
                return simulatedPosition;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            destinationPoint = target;
            hasDestination = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            NavMesh.CalculatePath(nextPosition, targetPosition, areaMask, path);

        public void ResetPath()
        {
            hasDestination = false;
            desired = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            hasDestination = false;
            currentVelocity = Vector3.zero;
            desired = Vector3.zero;
            simulatedPosition = newPosition;
            positionInitialized = true;
            if (transform != null)
            {
                transform.position = newPosition;
            }
            return isOnNavMesh;
        }

        public void CompleteOffMeshLink()
        {
        }

        public void SetAreaCost(int areaIndex, float areaCost)
        {
        }

        private void Update()
        {
            Vector3 position = SimPosition;
            desired = Vector3.zero;
            currentVelocity = Vector3.zero;
            if (hasDestination)
            {
                Vector3 toTarget = destinationPoint - position;
                float distance = toTarget.magnitude;
                float travel = distance - stoppingDistance;
                if (travel > 0f && distance > 1e-4f)
                {
                    desired = toTarget / distance * speed;
                }
                if (!isStopped && travel > 0f && speed > 0f && Time.deltaTime > 0f)
                {
                    // Full speed applies from the first frame and acceleration and autoBraking are
                    // ignored, while Unity's agent speeds up at its acceleration and, with
                    // autoBraking, slows near the end. For example, with speed 3.5, deltaTime 0.02
                    // and 5 units left beyond stoppingDistance, step is 0.07 and velocity has
                    // length 3.5.
                    float step = Mathf.Min(travel, speed * Time.deltaTime);
                    position += toTarget / distance * step;
                    currentVelocity = toTarget / distance * (step / Time.deltaTime);
                }
            }
            simulatedPosition = position;
            positionInitialized = true;
            if (updatePosition)
            {
                // The transform gets the simulated position as it is; Unity's agent also raises
                // the transform by baseOffset.
                transform.position = position;
            }
            Vector3 flat = new Vector3(currentVelocity.x, 0f, currentVelocity.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
            {
                // The facing snaps to the movement direction in one frame; Unity's agent turns at
                // most angularSpeed degrees per second.
                transform.rotation = Quaternion.LookRotation(flat);
            }
        }
    }
}

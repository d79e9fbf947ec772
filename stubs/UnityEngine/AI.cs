// Stand-in for Unity's navigation mesh (UnityEngine.AI, UnityEngine.Experimental.AI): no mesh is baked.
// A point stands on the navigation mesh where a collider's top lies under it within the search
// distance; a path between two such points is the straight walk between them, with no links.
using Unity.Collections;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public partial class NavMeshPath
    {
        public Vector3[] corners { get; private set; } = new Vector3[0];
        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int count = System.Math.Min(corners.Length, results.Length);
            System.Array.Copy(corners, results, count);
            return count;
        }

        public void ClearCorners()
        {
            corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }

        internal void Walk(Vector3 from, Vector3 to)
        {
            corners = new[] { from, to };
            status = NavMeshPathStatus.PathComplete;
        }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Physics.Raycast(sourcePosition + Vector3.up * maxDistance, Vector3.down, out RaycastHit floor, maxDistance * 2f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            float distance = (floor.point - sourcePosition).magnitude;
            if (distance > maxDistance)
            {
                return false;
            }

            hit = new NavMeshHit { position = floor.point, distance = distance, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // Always reports success with a straight two-corner path, ignoring the mask and any
            // obstacle; Unity returns false when no path is found.
            path.Walk(sourcePosition, targetPosition);
            return true;
        }

        // True when the straight walk is interrupted: here, when no floor lies under its end.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            bool standing = SamplePosition(targetPosition, out hit, 0.5f, areaMask);
            return !standing;
        }
    }
}

namespace UnityEngine.Experimental.AI
{
    [System.Flags]
    public enum PathQueryStatus
    {
        Failure = 1 << 31,
        Success = 1 << 30,
        InProgress = 1 << 29,
        PartialResult = 1 << 6,
        OutOfNodes = 1 << 5,
    }

    public enum NavMeshPolyTypes
    {
        Ground,
        OffMeshConnection
    }

    public partial struct NavMeshWorld
    {
        public static NavMeshWorld GetDefaultWorld() => default;
    }

    public partial struct PolygonId
    {
        internal int Id;
    }

    public partial struct NavMeshLocation
    {
        public Vector3 position { get; internal set; }
        public PolygonId polygon { get; internal set; }
    }

    // One search at a time: a path between two mapped locations is a single ground polygon.
    public partial struct NavMeshQuery
    {
        private bool _found;

        public NavMeshQuery(NavMeshWorld world, Allocator allocator, int pathNodePoolSize = 0)
        {
            _found = false;
        }

        public NavMeshLocation MapLocation(Vector3 position, Vector3 extents, int agentTypeID, int areaMask = -1)
        {
            // The extents are reduced to one search distance, their length, whereas Unity searches
            // a box with those half sizes on each axis.
            return UnityEngine.AI.NavMesh.SamplePosition(position, out UnityEngine.AI.NavMeshHit hit, extents.magnitude, areaMask)
                ? new NavMeshLocation { position = hit.position, polygon = new PolygonId { Id = 1 } }
                : default;
        }

        public bool IsValid(NavMeshLocation location) => location.polygon.Id != 0;

        public PathQueryStatus BeginFindPath(NavMeshLocation start, NavMeshLocation end, int areaMask = -1)
        {
            _found = IsValid(start) && IsValid(end);
            return _found ? PathQueryStatus.Success : PathQueryStatus.Failure;
        }

        public PathQueryStatus UpdateFindPath(int iterations, out int iterationsPerformed)
        {
            // Reports that no iterations were run, because the search finishes in BeginFindPath.
            iterationsPerformed = 0;
            return _found ? PathQueryStatus.Success : PathQueryStatus.Failure;
        }

        public PathQueryStatus EndFindPath(out int pathSize)
        {
            pathSize = _found ? 1 : 0;
            return _found ? PathQueryStatus.Success : PathQueryStatus.Failure;
        }

        public int GetPathResult(NativeArray<PolygonId> path)
        {
            if (!_found || path.Length == 0) return 0;
            path[0] = new PolygonId { Id = 1 };
            return 1;
        }

        public NavMeshPolyTypes GetPolygonType(PolygonId polygon) => NavMeshPolyTypes.Ground;
    }
}

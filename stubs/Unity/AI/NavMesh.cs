// Stand-in for Unity's NavMesh API (UnityEngine.AI): the static queries, the build settings and sources,
// NavMeshBuilder, NavMeshData and its instances. A plain stand-in: a bake makes a walkable grid (NavGrid)
// over the colliders' tops; queries snap to it, trace along it and find paths over it.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2, GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4 }
    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
    }

    /// <summary>One collider handed to the bake.</summary>
    public struct NavMeshBuildSource
    {
        internal Collider collider;
    }

    public struct NavMeshBuildMarkup { }

    public sealed class NavMeshPath
    {
        internal readonly List<Vector3> _corners = new List<Vector3>();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        internal void ClearCorners()
        {
            _corners.Clear();
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public sealed class NavMeshData : Object
    {
        internal NavGrid grid;

        internal NavMeshData() { }

        internal override void DestroyNow()
        {
            NavMesh.Remove(this);
            base.DestroyNow();
        }
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;

        public bool valid => data != null && NavMesh.Loaded.Contains(data);

        public void Remove()
        {
            if (data != null) NavMesh.Remove(data);
            data = null;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly List<NavMeshData> Loaded = new List<NavMeshData>();
        private static readonly Dictionary<int, NavMeshBuildSettings> _settings = new Dictionary<int, NavMeshBuildSettings>
        {
            // The built-in Humanoid agent type.
            [0] = Humanoid(0),
        };
        private static int _nextSettingsId = 1;
        internal static readonly List<NavMeshObstacle> Obstacles = new List<NavMeshObstacle>();

        /// <summary>Bumped when an obstacle comes, goes or changes, so carving is redone at once.</summary>
        internal static int ObstacleVersion { get; private set; }

        internal static void ObstaclesChanged() => ObstacleVersion++;

        private static NavMeshBuildSettings Humanoid(int id) => new NavMeshBuildSettings
        {
            agentTypeID = id, agentRadius = 0.5f, agentHeight = 2f, agentClimb = 0.75f, agentSlope = 45f, minRegionArea = 2f,
        };

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null || navMeshData.grid == null) return default;
            if (!Loaded.Contains(navMeshData)) Loaded.Add(navMeshData);
            navMeshData.grid.Loaded = true;
            return new NavMeshDataInstance { data = navMeshData };
        }

        internal static void Remove(NavMeshData data)
        {
            Loaded.Remove(data);
            if (data.grid != null) data.grid.Loaded = false;
        }

        public static NavMeshBuildSettings CreateSettings()
        {
            var s = Humanoid(_nextSettingsId++);
            _settings[s.agentTypeID] = s;
            return s;
        }

        public static void RemoveSettings(int agentTypeID)
        {
            if (agentTypeID != 0) _settings.Remove(agentTypeID);
        }

        internal static NavMeshBuildSettings SettingsOf(int agentTypeID) =>
            _settings.TryGetValue(agentTypeID, out var s) ? s : Humanoid(agentTypeID);

        // ---- queries ----

        /// <summary>The loaded grids for an agent type: queries without a filter use the Humanoid type (0);
        /// when no grid of the type is loaded, any grid answers.</summary>
        internal static List<NavGrid> Grids(int agentTypeID)
        {
            var list = new List<NavGrid>();
            foreach (var d in Loaded)
            {
                if (d.grid.Settings.agentTypeID == agentTypeID) list.Add(d.grid);
            }
            if (list.Count == 0)
            {
                foreach (var d in Loaded) list.Add(d.grid);
            }
            foreach (var g in list) g.UpdateCarving(Obstacles);
            return list;
        }

        /// <summary>Brings every loaded grid's carving up to date (once a frame).</summary>
        internal static void UpdateCarving()
        {
            foreach (var d in Loaded) d.grid.UpdateCarving(Obstacles);
        }

        internal static bool Nearest(int agentTypeID, Vector3 p, float maxDistance, out NavGrid grid, out Vector3 position, out int node)
        {
            grid = null;
            position = p;
            node = -1;
            float best = float.PositiveInfinity;
            foreach (var g in Grids(agentTypeID))
            {
                if (g.Nearest(p, maxDistance, out var q, out int n) && (q - p).sqrMagnitude < best)
                {
                    best = (q - p).sqrMagnitude;
                    grid = g;
                    position = q;
                    node = n;
                }
            }
            return grid != null;
        }

        /// <summary>
        /// The areaMask argument is ignored in this stub and only agent type 0 is queried, whereas
        /// Unity keeps only the areas included in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) =>
            Sample(0, sourcePosition, out hit, maxDistance);

        /// <summary>
        /// Only filter.agentTypeID is used here; the filter's areaMask is ignored, unlike Unity,
        /// which restricts the sample to those areas.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            Sample(filter.agentTypeID, sourcePosition, out hit, maxDistance);

        private static bool Sample(int agentTypeID, Vector3 p, out NavMeshHit hit, float maxDistance)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            if (!Nearest(agentTypeID, p, maxDistance, out _, out var q, out _)) return false;
            hit = new NavMeshHit { position = q, normal = Vector3.up, distance = Vector3.Distance(p, q), hit = true };
            return true;
        }

        /// <summary>
        /// The areaMask is ignored in this stub, and the path is planned for agent type 0; Unity
        /// limits the path to the masked areas.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) =>
            Path(0, sourcePosition, targetPosition, path);

        /// <summary>
        /// The filter's areaMask is ignored here, unlike Unity, which only paths across the areas
        /// in the mask.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) =>
            Path(filter.agentTypeID, sourcePosition, targetPosition, path);

        /// <summary>How far off the surface a path's ends may lie and still be mapped onto it.</summary>
        internal static float EndTolerance(NavGrid grid) => Mathf.Max(grid.Settings.agentRadius + grid.Cell, grid.Settings.agentHeight * 0.5f);

        private static bool Path(int agentTypeID, Vector3 source, Vector3 target, NavMeshPath path)
        {
            path.ClearCorners();
            NavGrid grid = null;
            float best = float.PositiveInfinity;
            Vector3 start = source;
            int startNode = -1;
            foreach (var g in Grids(agentTypeID))
            {
                if (g.Nearest(source, EndTolerance(g), out var q, out int n) && (q - source).sqrMagnitude < best)
                {
                    best = (q - source).sqrMagnitude;
                    grid = g;
                    start = q;
                    startNode = n;
                }
            }
            if (grid == null) return false;
            if (!grid.Nearest(target, EndTolerance(grid), out var goal, out int goalNode)) return false;
            if (!grid.FindPath(start, startNode, goal, goalNode, path._corners, out bool complete)) return false;
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        /// <summary>Traces along the surface from source toward target; true when an edge stops it first.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition };
            if (!Nearest(filter.agentTypeID, sourcePosition, 1f, out var grid, out var start, out int node))
            {
                hit.hit = true;
                return true;
            }
            bool clear = grid.Trace(start, node, targetPosition, out var end, out _);
            hit = new NavMeshHit { position = end, normal = clear ? Vector3.zero : Flat(start - end), distance = Vector3.Distance(start, end), hit = !clear };
            return !clear;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-10f ? v.normalized : Vector3.zero;
        }
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// This stub ignores the geometry, defaultArea and markups arguments and always collects
        /// physics colliders, whereas Unity collects render meshes when RenderMeshes is asked for
        /// and applies the markups and the default area.
        /// </summary>
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
            List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (var c in PhysicsWorld.Colliders)
            {
                if (!c.Usable || c.isTrigger || (includedLayerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (!c.bounds.Intersects(includedWorldBounds)) continue;
                results.Add(new NavMeshBuildSource { collider = c });
            }
        }

        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds,
            Vector3 position, Quaternion rotation)
        {
            var colliders = new List<Collider>();
            foreach (var s in sources) colliders.Add(s.collider);
            var bounds = new Bounds(position + rotation * localBounds.center, localBounds.size);
            var grid = NavGrid.Bake(buildSettings, colliders, bounds);
            return grid == null ? null : new NavMeshData { grid = grid };
        }
    }
}

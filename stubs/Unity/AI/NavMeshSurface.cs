// Stand-in for the AI Navigation package's NavMeshSurface (Unity.AI.Navigation): BuildNavMesh bakes the
// walkable grid (see NavMesh) from the physics colliders it collects, and the data is loaded while the
// surface is enabled.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.StandIn;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All = 0, Volume = 1, Children = 2 }

    public class NavMeshSurface : MonoBehaviour
    {
        private NavMeshDataInstance _instance;

        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; }
        /// <summary>
        /// Ignored here: the stub always bakes from the physics colliders, whereas the package
        /// bakes render meshes when this asks for them.
        /// </summary>
        public NavMeshCollectGeometry useGeometry { get; set; }
        public LayerMask layerMask { get; set; } = ~0;
        public bool ignoreNavMeshAgent { get; set; } = true;
        public bool ignoreNavMeshObstacle { get; set; } = true;
        public bool buildHeightMesh { get; set; }
        public NavMeshData navMeshData { get; set; }

        public void BuildNavMesh()
        {
            var sources = new List<Collider>();
            var bounds = new Bounds();
            foreach (var c in PhysicsWorld.Colliders)
            {
                if (!c.Usable || c.isTrigger || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // Volume is collected like All here, as the stub has no box size or center to
                // limit collection to.
                if (collectObjects == CollectObjects.Children && !c.transform.IsChildOf(transform)) continue;
                if (ignoreNavMeshAgent && c.GetComponentInParent<NavMeshAgent>(true) != null) continue;
                if (ignoreNavMeshObstacle && c.GetComponentInParent<NavMeshObstacle>(true) != null) continue;
                if (sources.Count == 0) bounds = c.bounds; else bounds.Encapsulate(c.bounds);
                sources.Add(c);
            }
            bounds.Expand(1f);
            var grid = sources.Count > 0 ? NavGrid.Bake(NavMesh.SettingsOf(agentTypeID), sources, bounds) : null;
            RemoveData();
            navMeshData = grid == null ? null : new NavMeshData { grid = grid, name = name };
            if (isActiveAndEnabled) AddData();
        }

        private void AddData()
        {
            if (_instance.valid || navMeshData == null) return;
            _instance = NavMesh.AddNavMeshData(navMeshData);
        }

        public void RemoveData()
        {
            _instance.Remove();
            _instance = default;
        }

        private void OnEnable() => AddData();
        private void OnDisable() => RemoveData();
    }
}

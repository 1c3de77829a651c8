/*
 * Bakes a NavMesh for walking enemies from the arena's physics colliders and answers
 * point-snapping queries against it. Configure must run first: it stores the settings, or defaults
 * when given null, and adds and sets up a NavMeshSurface component. EnsureBaked builds the mesh
 * once, times the build, and stays a no-op after a successful bake. TrySnap works only after a
 * successful bake. OnDestroy unregisters and destroys the baked data, which resets IsBaked.
 */
using System;
using System.Diagnostics;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using Debug = UnityEngine.Debug;

namespace HeadPoper.Core.Navigation
{
    /// <summary>NavMesh bake knobs (arena geometry -> NavMesh for walking enemies).</summary>
    [Serializable]
    public sealed class NavigationSettings
    {
        /// <summary>
        /// Passed straight to the surface's agentTypeID in Configure.
        /// </summary>
        [Tooltip("Agent type to bake for (0 = the built-in Humanoid: radius 0.5, height 2, climb 0.75).")]
        public int agentTypeId;
        /// <summary>
        /// Used as the search radius in TrySnap's NavMesh.SamplePosition call.
        /// </summary>
        [Tooltip("Max distance (metres) when snapping a world point onto the NavMesh.")]
        public float sampleDistance = 1.5f;
    }

    /// <summary>
    /// Owns the arena NavMesh as explicit lifecycle: baked once on demand, released when
    /// the component is destroyed.
    /// </summary>
    public sealed class ArenaNavMesh : MonoBehaviour
    {
        private NavigationSettings _settings;
        private NavMeshSurface _surface;
        private NavMeshData _bakedData;

        public bool IsBaked { get; private set; }
        public float BakeMilliseconds { get; private set; }
        public NavigationSettings Settings => _settings;

        /// <summary>Collects physics colliders on the Default and Ignore Raycast layers.</summary>
        public void Configure(NavigationSettings settings)
        {
            // IsBaked can only become true after this line has run, so TrySnap's IsBaked check
            // keeps it from reading _settings while it is still null.
            _settings = settings ?? new NavigationSettings();
            _surface = gameObject.AddComponent<NavMeshSurface>();
            _surface.agentTypeID = _settings.agentTypeId;
            _surface.collectObjects = CollectObjects.All;
            _surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            _surface.layerMask = LayerMask.GetMask("Default", "Ignore Raycast");
            // Agents and obstacles are left out of the collected geometry, so moving units do not
            // carve holes into the baked walkable area.
            _surface.ignoreNavMeshAgent = true;
            _surface.ignoreNavMeshObstacle = true;
            _surface.buildHeightMesh = true;
        }

        /// <summary>Bakes once; idempotent afterwards.</summary>
        public bool EnsureBaked()
        {
            // After a successful bake, repeat calls return at once and do not rebuild.
            if (IsBaked) return true;
            // Configure was not called, so there is no surface to bake; this returns false without
            // logging.
            if (_surface == null) return false;

            // Pushes pending Transform changes into the physics scene so the colliders gathered by
            // the bake match where objects currently are.
            Physics.SyncTransforms();
            var stopwatch = Stopwatch.StartNew();
            _surface.BuildNavMesh();
            stopwatch.Stop();
            // Elapsed time covers BuildNavMesh only; a 12.34 ms build is stored as 12.34 and
            // logged as "12.3 ms".
            BakeMilliseconds = (float)stopwatch.Elapsed.TotalMilliseconds;
            _bakedData = _surface.navMeshData;
            // When the bake produces no data, IsBaked stays false, so the next EnsureBaked call
            // attempts a full bake again.
            IsBaked = _bakedData != null;
            if (IsBaked)
            {
                Debug.Log($"[HeadPoper] Arena NavMesh baked in {BakeMilliseconds:0.0} ms.");
            }
            else
            {
                Debug.LogError("[HeadPoper] Arena NavMesh bake produced no data; walking enemies cannot path.");
            }
            return IsBaked;
        }

        private void OnDestroy()
        {
            if (_surface != null)
            {
                // Unregisters the surface's NavMesh instance first, then clears the reference, so
                // the data destroyed below is no longer in use by the NavMesh system.
                _surface.RemoveData();
                _surface.navMeshData = null;
            }
            if (_bakedData != null) Destroy(_bakedData);
            _bakedData = null;
            IsBaked = false;
        }

        /// <summary>Snaps a point onto the baked mesh within <see cref="NavigationSettings.sampleDistance"/>.</summary>
        public bool TrySnap(Vector3 position, out Vector3 snapped)
        {
            // A point farther than sampleDistance from any walkable surface fails. With 1.5, a
            // point 1 m above the mesh snaps down, but one 2 m above returns false.
            if (IsBaked && NavMesh.SamplePosition(position, out var hit, _settings.sampleDistance, NavMesh.AllAreas))
            {
                snapped = hit.position;
                return true;
            }
            // On failure the input position comes back unchanged, so callers can use snapped
            // either way and branch on the return value.
            snapped = position;
            return false;
        }
    }
}

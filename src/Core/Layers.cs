/*
 * Maps this project's physics layer names to layer indices and builds the masks used for raycasts.
 * Each index is resolved on first use and then cached. A missing layer is reported and treated as
 * layer 0.
 */
using UnityEngine;

namespace HeadPoper.Core
{
    public static class Layers
    {
        public const string DefaultName = "Default";
        public const string HitboxName = "Hitbox";
        public const string PlayerName = "Player";
        public const string DebrisName = "Debris";
        public const string ViewmodelName = "Viewmodel";
        public const string SelectableName = "Selectable";
        // Ignore Raycast exists every Unity project, so it always has a real index even
        // before the scene builder adds this project's own layers.
        public const string BlockerName = "Ignore Raycast";

        public static int Hitbox => Resolve(ref _hitbox, HitboxName);
        public static int Player => Resolve(ref _player, PlayerName);
        public static int Debris => Resolve(ref _debris, DebrisName);
        public static int Viewmodel => Resolve(ref _viewmodel, ViewmodelName);
        public static int Blocker => Resolve(ref _blocker, BlockerName);
        public static int Selectable => Resolve(ref _selectable, SelectableName);

        public static int SelectMask => WorldMask | (1 << Selectable);

        /// <summary>
        /// Covers layer 0 only. If Selectable resolves to 8, SelectMask is 1 | 256 = 257.
        /// </summary>
        public static int WorldMask => 1 << 0;

        /// <summary>
        /// Built on first access and cached for later reads.
        /// </summary>
        public static int ShotMask => _shotMask == Unresolved
            ? (_shotMask = LayerMask.GetMask(DefaultName, HitboxName)) : _shotMask;

        /// <summary>
        /// -2 is the sentinel because NameToLayer returns -1 for a missing name.
        /// </summary>
        private const int Unresolved = -2;
        private static int _hitbox = Unresolved;
        private static int _player = Unresolved;
        private static int _debris = Unresolved;
        private static int _viewmodel = Unresolved;
        private static int _selectable = Unresolved;
        private static int _blocker = Unresolved;
        private static int _shotMask = Unresolved;

        static int Resolve(ref int cache, string layerName)
        {
            if (cache != Unresolved) return cache;

            cache = LayerMask.NameToLayer(layerName);
            // The fallback 0 is cached as well, so the error is logged once per layer name.
            if (cache < 0)
            {
                Debug.LogError($"[HeadPoper] Physics layer '{layerName}' is missing. Run Tools/HeadPoper/Build Main Scene to create it.");
                cache = 0;
            }
            return cache;
        }

        /// <summary>
        /// Sets the layer on root and on every descendant, depth first; a transform's children
        /// include inactive objects.
        /// </summary>
        public static void SetLayerRecursively(GameObject root, int layer)
        {
            root.layer = layer;
            var t = root.transform;
            for (int i = 0; i < t.childCount; i++)
                SetLayerRecursively(t.GetChild(i).gameObject, layer);
        }
    }
}

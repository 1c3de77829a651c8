/*
 * Holds one shared static instance, Current, that exposes the scene roots, input, material
 * library, rendering service, arena registry and UI root to the rest of the program. The setters
 * are internal, so only code in the same assembly fills them in. CreateSystemObject places new
 * helper objects under SystemsRoot, and ResetStatics sets Current back to null at subsystem
 * registration.
 */
using HeadPoper.Core.Arena;
using HeadPoper.Core.Input;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Core
{
    /// <summary>
    /// Shared application services: scene roots, input, materials, rendering and arenas.
    /// </summary>
    public sealed class AppServices
    {
        public static AppServices Current { get; internal set; }

        public Transform Root { get; internal set; }
        public Transform SystemsRoot { get; internal set; }
        public GameInput Input { get; internal set; }
        public MaterialLibrary Materials { get; internal set; }
        public RenderingService Rendering { get; internal set; }
        public ArenaRegistry Arenas { get; internal set; }
        public RectTransform UiRoot { get; internal set; }

        /// <summary>Creates a new GameObject parented under the systems root.</summary>
        public GameObject CreateSystemObject(string name)
        {
            GameObject go = new GameObject(name);
            // Passing false keeps the new object's local position, rotation and scale at their
            // defaults relative to SystemsRoot rather than keeping its world pose.
            go.transform.SetParent(SystemsRoot, false);
            return go;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so a Current left over from an
        /// earlier play session is cleared even when domain reload is turned off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Current = null;
        }
    }
}

/*
 * A process-wide list of interactables that interactors scan by index. Register ignores null and
 * repeats, and Unregister removes the entry so later indices shift down.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Weapons.Pickups
{
    /// <summary>
    /// All live interactables as one list, so interactors scan it instead of searching the scene.
    /// </summary>
    public static class InteractableRegistry
    {
        static readonly List<IInteractable> Active = new List<IInteractable>(32);

        public static int Count { get { return Active.Count; } }
        public static IInteractable Get(int index) { return Active[index]; }

        public static void Register(IInteractable interactable)
        {
            if (interactable != null && !Active.Contains(interactable)) Active.Add(interactable);
        }

        public static void Unregister(IInteractable interactable)
        {
            Active.Remove(interactable);
        }

        /// <summary>
        /// Emptied at subsystem registration, so objects from an earlier play session are not kept
        /// when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Active.Clear(); }
    }
}

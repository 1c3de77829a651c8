/*
 * Holds the references that one session's systems share: scene roots, input, player, weapon,
 * spawning, arena and rendering data, plus the mode controller. Most setters are internal, so only
 * this assembly assigns them, while Current exposes the active instance globally.
 */
using HeadPoper.Core.Arena;
using HeadPoper.Core.Flow;
using HeadPoper.Core.Input;
using HeadPoper.Core.Rendering;
using HeadPoper.Player;
using HeadPoper.Targets;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.Core
{
    public sealed class GameContext
    {
        public AppServices App { get; internal set; }
        public SessionRequest Request { get; internal set; }
        public ArenaDefinition ArenaDefinition { get; internal set; }
        public Transform SessionRoot { get; internal set; }
        public Transform SystemsRoot { get; internal set; }
        public Transform WorldRoot { get; internal set; }
        public GameInput Input { get; internal set; }
        public PlayerRig Player { get; internal set; }
        public HitscanWeapon Weapon { get; internal set; }
        public BotSpawner Spawner { get; internal set; }
        public BotFactory BotFactory { get; internal set; }
        public ArenaInfo Arena { get; internal set; }
        public MaterialLibrary Materials { get; internal set; }
        public Palette Palette { get; internal set; }
        public ISessionController Modes { get; set; }

        /// <summary>
        /// The new object is parented under SystemsRoot and keeps its local transform; if
        /// SystemsRoot is null, the object stays at the scene root.
        /// </summary>
        public GameObject CreateSystemObject(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(SystemsRoot, false);
            return go;
        }

        public static GameContext Current { get; internal set; }

        /// <summary>
        /// Clears Current before the first scene loads, so a context from an earlier play session
        /// does not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Current = null;
        }
    }
}

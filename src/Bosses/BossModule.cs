/*
 * Sets up bosses for a session: the player always gets a boss target, and when a Waves mode is
 * present a boss world, a boss-only navmesh, a factory and a director are built and the director
 * is handed to that mode. BossNavMesh bakes a wider-agent navmesh on demand and answers snap and
 * path queries against whichever agent type ended up usable. Command-line flags can then force a
 * boss, force pairs or move the starting wave.
 */
using HeadPoper.Core;
using HeadPoper.Modes;
using HeadPoper.Modes.Waves;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Bosses
{
    // Installed after the Wave mode exists. Builds the boss world, navmesh,
    // anchor and factory, then the director, which is handed to WavesMode.
    // When no Waves mode exists only the player's boss target is installed.
    [GameModule(Order = 155)]
    public sealed class BossModule : IGameModule
    {
        public void Install(GameContext context)
        {
            // Without a player nothing is installed, not even the boss target.
            if (context.Player == null) return;

            // Added before the Waves lookup, so the player carries a boss target in every mode,
            // including when the method returns early below.
            context.Player.gameObject.AddComponent<PlayerBossTarget>()
                .Configure(context.Player, 1);

            ModeManager manager = ModeManager.Current;
            WavesMode waves = null;
            // If several WavesMode instances are registered, the last one found wins, because each
            // match overwrites the previous one; a null manager skips the loop and leads to the
            // early return.
            for (int i = 0; manager != null && i < manager.ModeCount; i++)
            {
                if (manager.GetMode(i) is WavesMode w) waves = w;
            }
            if (waves == null) return;

            GameObject anchorObject = context.CreateSystemObject("Bosses");

            // The world is configured first because both the factory and the director take it.
            var world = anchorObject.AddComponent<BossWorld>();
            world.Configure(context.Materials);

            var navMesh = anchorObject.AddComponent<BossNavMesh>();
            // The husk navmesh's agent type is the fallback; it stays in effect for boss queries
            // until a boss bake succeeds, and 0 is used when the husks have no arena navmesh.
            navMesh.Configure(context.Arena.InnerBounds,
                waves.Husks.ArenaNavMesh != null
                    ? waves.Husks.ArenaNavMesh.Settings.agentTypeId : 0);

            // This anchor is a separate object from the system object above; passing false keeps
            // its local transform unchanged when it is parented under WorldRoot.
            Transform anchor = new GameObject("Bosses").transform;
            anchor.SetParent(context.WorldRoot, false);

            var factory = new BossFactory(context.Materials,
                context.BotFactory.Context, world);

            var director = anchorObject.AddComponent<BossDirector>();
            director.Configure(factory, world, navMesh, waves.Husks,
                context.Player, anchor);
            // Assigned only after Configure, so WavesMode never sees an unconfigured director.
            waves.Bosses = director;

            // Runs last because it writes fields on both the settings and the finished director.
            ApplyDebugArgs(waves.Settings, director);
        }

        /// <summary>
        /// Flag order matters: -hp-boss sets startWave first and -hp-wave, when valid, overwrites
        /// it, so both together start at the given wave with the forced boss.
        /// </summary>
        private static void ApplyDebugArgs(WaveSettings settings, BossDirector director)
        {
            // -hp-boss <id> forces that boss (and fast-forwards to the first
            // boss wave); -hp-wave <n> moves the start for any case.
            string bossArg = Arg("-hp-boss");
            // Get compares ids exactly and case-sensitively, so "Warden" is ignored while "warden"
            // is accepted.
            if (!string.IsNullOrEmpty(bossArg) && BossRoster.Get(bossArg) != null)
            {
                director.ForcedBossId = bossArg;
                // With bossEvery 5 the run starts at wave 5; with bossEvery 0 or less it starts at
                // wave 1.
                settings.startWave = Mathf.Max(1, settings.bossEvery);
            }
            string waveArg = Arg("-hp-wave");
            // A missing flag gives null, which TryParse rejects; zero, negative or non-numeric
            // values leave startWave alone.
            if (int.TryParse(waveArg, out int wave) && wave > 0)
                settings.startWave = wave;
            // A bare switch with no value, so every argument is scanned, including the last one,
            // which Arg would skip.
            foreach (string a in System.Environment.GetCommandLineArgs())
            {
                if (a == "-hp-boss-pair") { director.ForcePair = true; }
            }
            if (settings.startWave > 1)
                Debug.Log($"[HeadPoper] Waves debug start: wave {settings.startWave}, boss {(director.ForcedBossId ?? "rotation")}.");
        }

        /// <summary>
        /// Returns the argument after the first case-insensitive match of name, or null if there is
        /// none.
        /// </summary>
        private static string Arg(string name)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists; a flag given as the final
            // argument therefore reads as absent.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, System.StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            }
            return null;
        }
    }

    // Runtime-baked, boss-only navigation: a wider agent registered as its own
    // NavMesh agent type so it never mixes with the authored floor.
    public sealed class BossNavMesh : MonoBehaviour
    {
        /// <summary>
        /// Used as the bake's agent radius and copied into AgentRadius once a bake succeeds.
        /// </summary>
        public const float Radius = 0.9f;

        private NavMeshDataInstance _instance;
        private NavMeshData _data;
        /// <summary>
        /// Records that NavMesh.CreateSettings registered an agent type, so Release removes it only
        /// in that case.
        /// </summary>
        private bool _createdSettings;
        private Bounds _bounds;
        private int _settingsId;

        public bool IsBaked { get; private set; }
        public bool Failed { get; private set; }
        public int AgentTypeId { get; private set; }
        public float BakeMilliseconds { get; private set; }

        /// <summary>
        /// Bounds.Expand grows the size, so 6 on x and z adds 3 on each side; y is then reset from
        /// the original bounds. Example: inner x from -20 to 20 and y from 0 to 5 becomes x -23 to
        /// 23 and y -3 to 25.
        /// </summary>
        public void Configure(Bounds arenaInnerBounds, int fallbackAgentType)
        {
            _bounds = arenaInnerBounds;
            _bounds.Expand(new Vector3(6f, 0f, 6f));
            _bounds.min = new Vector3(_bounds.min.x, arenaInnerBounds.min.y - 3f, _bounds.min.z);
            _bounds.max = new Vector3(_bounds.max.x, arenaInnerBounds.max.y + 20f, _bounds.max.z);
            AgentTypeId = fallbackAgentType;
        }

        /// <summary>
        /// Bakes once and caches the result. Success returns true on every later call, and a
        /// failure sets Failed, which is never cleared here, so no retry follows. After Release,
        /// IsBaked is false and Failed is unchanged, so a bake that had succeeded can run again.
        /// </summary>
        public bool EnsureBaked()
        {
            if (IsBaked) return true;
            if (Failed) return false;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Sources are collected from physics colliders, so pending transform changes are
                // pushed to the physics scene first.
                Physics.SyncTransforms();
                // Registers a new agent type rather than editing an existing one, which keeps the
                // boss mesh separate from the husk mesh.
                NavMeshBuildSettings settings = NavMesh.CreateSettings();
                _createdSettings = true;
                _settingsId = settings.agentTypeID;
                settings.agentRadius = Radius;
                settings.agentHeight = 2.2f;
                settings.agentClimb = 0.6f;
                settings.agentSlope = 40f;
                settings.minRegionArea = 4f;

                var sources = new System.Collections.Generic.List<NavMeshBuildSource>(256);
                // Only colliders on these two layers add walkable or blocking geometry; a default
                // area of 0 and no markups leave all of them as one area.
                int mask = LayerMask.GetMask("Default", "Ignore Raycast");
                NavMeshBuilder.CollectSources(_bounds, mask,
                    NavMeshCollectGeometry.PhysicsColliders, 0,
                    new System.Collections.Generic.List<NavMeshBuildMarkup>(), sources);
                // A zero position and identity rotation place the data in world space, matching
                // the world-space bounds used for collection.
                _data = NavMeshBuilder.BuildNavMeshData(settings, sources, _bounds,
                    Vector3.zero, Quaternion.identity);
                if (_data != null) _instance = NavMesh.AddNavMeshData(_data);
                // Both a built mesh and a valid added instance are required; a null build leaves
                // _instance at its default, which is invalid.
                IsBaked = _data != null && _instance.valid;
                if (IsBaked)
                {
                    // Queries switch to the boss agent type only after a successful bake; on
                    // failure they keep using the fallback passed to Configure.
                    AgentTypeId = settings.agentTypeID;
                    AgentRadius = Radius;
                }
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"[HeadPoper] Boss NavMesh bake failed: {exception.Message}");
                IsBaked = false;
            }
            timer.Stop();
            BakeMilliseconds = (float)timer.Elapsed.TotalMilliseconds;
            if (IsBaked)
                Debug.Log($"[HeadPoper] Boss NavMesh (radius {Radius}) baked in {BakeMilliseconds:0.0} ms.");
            else
            {
                // Set for any unsuccessful attempt, thrown or not, so later calls return false at
                // once.
                Failed = true;
                Debug.LogWarning("[HeadPoper] Boss NavMesh unavailable; bosses use the husk NavMesh.");
            }
            return IsBaked;
        }

        /// <summary>
        /// Stays 0.5 until a bake succeeds, then becomes Radius (0.9).
        /// </summary>
        public float AgentRadius { get; private set; } = 0.5f;

        /// <summary>
        /// Snaps p to the nearest point within range on the current agent type's mesh; on a miss it
        /// returns false and hands back p unchanged.
        /// </summary>
        public bool TrySnap(Vector3 p, float range, out Vector3 snapped)
        {
            var filter = new NavMeshQueryFilter { agentTypeID = AgentTypeId, areaMask = NavMesh.AllAreas };
            if (NavMesh.SamplePosition(p, out NavMeshHit hit, range, filter))
            {
                snapped = hit.position;
                return true;
            }
            snapped = p;
            return false;
        }

        /// <summary>
        /// A partial or invalid path counts as no path. The caller owns scratch, so one NavMeshPath
        /// can be reused across many checks.
        /// </summary>
        public bool HasPath(Vector3 from, Vector3 to, NavMeshPath scratch)
        {
            var filter = new NavMeshQueryFilter { agentTypeID = AgentTypeId, areaMask = NavMesh.AllAreas };
            return NavMesh.CalculatePath(from, to, filter, scratch)
                && scratch.status == NavMeshPathStatus.PathComplete;
        }

        private void OnDestroy() { Release(); }

        /// <summary>
        /// Undoes a bake in reverse order: the instance, then the data asset, then the registered
        /// settings. It can be called more than once, because each step checks or resets its own
        /// flag.
        /// </summary>
        public void Release()
        {
            if (_instance.valid) _instance.Remove();
            if (_data != null)
            {
                // Destroy is not allowed outside play mode, so DestroyImmediate is used there.
                if (Application.isPlaying) Destroy(_data); else DestroyImmediate(_data);
            }
            _data = null;
            if (_createdSettings) NavMesh.RemoveSettings(_settingsId);
            _createdSettings = false;
            IsBaked = false;
        }
    }
}

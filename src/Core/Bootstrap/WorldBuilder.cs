using HeadPoper.Core.Arena;
using HeadPoper.Core.Flow;
using HeadPoper.Core.Rendering;
using HeadPoper.Player;
using HeadPoper.Targets;
using HeadPoper.Weapons;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HeadPoper.Core.Bootstrap
{
    /// <summary>
    /// Builds (and tears down) the procedural content for one session: the arena,
    /// player and bots in the <c>World</c> root and the bot spawner under the
    /// <c>Systems</c> root, then installs the world modules.
    ///
    /// Everything it creates is a child of a single <c>Session_&lt;arena&gt;</c>
    /// root, so restarting or returning to the menu is one
    /// <see cref="Object.Destroy(Object)"/>. The scene itself never
    /// defines gameplay content.
    /// </summary>
    public sealed class WorldBuilder
    {
        public const string SessionRootPrefix = "Session_";

        private readonly AppServices _app;
        private readonly Transform _parent;

        public WorldBuilder(AppServices app, Transform parent)
        {
            _app = app;
            _parent = parent;
        }

        public GameContext Build(ArenaDefinition arena, SessionRequest request)
        {
            // Blueprints and settings are fresh defaults for every session.
            var arenaTheme = arena.theme;
            var palette = arenaTheme.palette;

            var playerBlueprint = new PlayerBlueprint();
            var movementSettings = new MovementSettings();
            var weaponSettings = new WeaponSettings();
            var botBlueprint = new BotBlueprint();
            var spawnerSettings = new SpawnerSettings();

            // Named from the arena id, e.g. "Session_yard". Everything below hangs off this root.
            var sessionRoot = CreateRoot(SessionRootPrefix + arena.id, _parent);
            var worldRoot = CreateRoot("World", sessionRoot);
            var sessionSystemsRoot = CreateRoot("Systems", sessionRoot);

            // The light is built first so ApplyTheme receives it together with the theme.
            var light = LightingBuilder.Build(arenaTheme.lighting, worldRoot);

            _app.Rendering.ApplyTheme(arenaTheme, light);

            var builder = new ArenaBuilder(_app.Materials, arenaTheme);
            // The player and spawner both read spawn points from ArenaInfo, so the arena must be
            // built before them.
            ArenaInfo arenaInfo = builder.Build(arena, worldRoot);

            var rig = PlayerFactory.Create(
                playerBlueprint,
                movementSettings,
                weaponSettings,
                _app.Input,
                arenaInfo.PlayerSpawnPosition,
                arenaInfo.PlayerSpawnRotation,
                palette.background,
                worldRoot);

            // Teardown sets the world camera back to null.
            _app.Rendering.SetWorldCamera(rig.Camera);

            var context = new BotContext(rig.transform, arenaInfo);
            var botFactory = new BotFactory(botBlueprint, _app.Materials, palette, context);

            var botsRoot = CreateRoot("Bots", worldRoot);

            // Placed under the session's Systems root, not the app's, so it is destroyed with the
            // session.
            var spawner = sessionSystemsRoot.gameObject.AddComponent<BotSpawner>();
            spawner.Configure(spawnerSettings, botFactory, arenaInfo.BotSpawnPoints, botsRoot);

            var gameContext = new GameContext
            {
                App = _app,
                Request = request,
                ArenaDefinition = arena,
                SessionRoot = sessionRoot,
                SystemsRoot = sessionSystemsRoot,
                WorldRoot = worldRoot,
                Input = _app.Input,
                Player = rig,
                Weapon = rig.Weapon,
                Spawner = spawner,
                BotFactory = botFactory,
                Arena = arenaInfo,
                Materials = _app.Materials,
                Palette = palette,
            };

            // Set before modules install, so they can read it during Install.
            GameContext.Current = gameContext;

            // New gameplay systems plug in as modules: discovered, sorted by
            // their declared order and installed into this session's context.
            ModuleLoader.InstallAll(gameContext);

            return gameContext;
        }

        /// <summary>
        /// Destroys everything one session made. The session root is
        /// deactivated before it is destroyed.
        /// </summary>
        public void Teardown(GameContext context)
        {
            // A null context is a no-op.
            if (context == null)
            {
                return;
            }

            // Modes shut down first, while session objects still exist. A failure is logged and
            // teardown continues.
            try
            {
                context.Modes?.Shutdown();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }

            _app.Rendering.SetWorldCamera(null);

            // Cleared only if it still refers to this context.
            if (GameContext.Current == context)
            {
                GameContext.Current = null;
            }

            if (context.SessionRoot != null)
            {
                // Destroy is deferred to the end of the frame. Deactivating first stops the
                // session's components from updating for the rest of this frame.
                context.SessionRoot.gameObject.SetActive(false);
                Object.Destroy(context.SessionRoot.gameObject);
            }

            // Resets the time scale, so a slowed or paused session does not carry over into the
            // menu or the next session.
            Time.timeScale = 1f;
        }

        private static Transform CreateRoot(string rootName, Transform parent)
        {
            var go = new GameObject(rootName);
            go.transform.SetParent(parent, false);
            return go.transform;
        }
    }
}

using HeadPoper.Core.Arena;
using HeadPoper.Core.Flow;
using HeadPoper.Core.Input;
using HeadPoper.Core.Rendering;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace HeadPoper.Core.Bootstrap
{
    /// <summary>
    /// The single boot object. Builds the always-on services, then hands over to
    /// <see cref="GameFlow"/>, which decides what is on screen: the main menu or
    /// an arena with its session.
    ///
    /// Gameplay pieces (player, spawner, bots) are not placed in a scene: they are
    /// built by <see cref="WorldBuilder"/> under the session root and destroyed with it.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class GameBootstrapper : MonoBehaviour
    {
        /// <summary>
        /// Execution order -1000 runs this Awake ahead of default-order scripts, so
        /// AppServices.Current exists when they wake.
        /// </summary>
        private GameInput _input;
        private MaterialLibrary _materials;
        private AppServices _app;
        private GameFlow _flow;

        public AppServices App => _app;

        private void Awake()
        {
            // Runtime config and quality are applied before anything is created or rendered.
            RuntimeConfig.Apply();
            GraphicsQualitySettings.LoadAndApply();

            _materials = new MaterialLibrary();
            _input = new GameInput();
            // Input is enabled before any system reads it.
            _input.Enable();

            var appRoot = CreateRoot("App", transform);
            var systemsRoot = CreateRoot("Systems", appRoot);

            var rendering = CreateRoot("Rendering", appRoot).gameObject.AddComponent<RenderingService>();
            rendering.Configure(_materials, null);

            _app = new AppServices
            {
                Root = appRoot,
                SystemsRoot = systemsRoot,
                Input = _input,
                Materials = _materials,
                Rendering = rendering,
                Arenas = ArenaRegistry.CreateDefault(),
                UiRoot = CreateAppCanvas(appRoot),
            };

            // Published before GameFlow and the persistent modules are set up, so their code can
            // read it.
            AppServices.Current = _app;

            // GameFlow owns the world lifecycle from here on.
            _flow = gameObject.AddComponent<GameFlow>();
            _flow.Initialize(_app, new WorldBuilder(_app, transform), new FlowSettings());

            // Services that live the whole app, independent of any session.
            ModuleLoader.InstallPersistent(_app);
        }

        private void Start()
        {
            // Deferred to Start so every object's Awake has run before the first menu or session
            // appears.
            _flow.CompleteBoot();
        }

        private void OnDestroy()
        {
            // Clears the shared reference only if it still points at these services.
            if (AppServices.Current == _app)
            {
                AppServices.Current = null;
            }

            _input?.Dispose();
            _materials?.Dispose();
        }

        private static RectTransform CreateAppCanvas(Transform parent)
        {
            // An existing EventSystem is reused; otherwise one is created, driven by the Input
            // System UI module's default actions.
            if (EventSystem.current == null)
            {
                var eventSystemObject = new GameObject("EventSystem");
                eventSystemObject.transform.SetParent(parent, false);
                eventSystemObject.AddComponent<EventSystem>();
                eventSystemObject.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();
            }

            var canvasObject = new GameObject("AppCanvas");
            canvasObject.transform.SetParent(parent, false);

            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 200 sits above default canvases and below the fader at 1000.
            canvas.sortingOrder = 200;

            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Width and height are weighted equally against 1920x1080, so a 3840x2160 screen
            // scales the UI by 2.
            scaler.matchWidthOrHeight = 0.5f;

            canvasObject.AddComponent<GraphicRaycaster>();
            return (RectTransform)canvasObject.transform;
        }

        private static Transform CreateRoot(string rootName, Transform parent)
        {
            var go = new GameObject(rootName);
            go.transform.SetParent(parent, false);
            return go.transform;
        }
    }
}

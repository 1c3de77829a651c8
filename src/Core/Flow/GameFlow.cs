/*
 * Runs the app-level state machine: Boot, then MainMenu or Loading, then InGame and Results, with
 * screen fades around every world swap. One instance registers itself in Initialize. The static
 * API forwards to it and returns false or defaults when there is none. The bootstrapper must call
 * Initialize before CompleteBoot. Loading and returning to the menu run as coroutines that set
 * _busy, fade to black, tear down the previous world through WorldBuilder, and fade back in.
 * Retries and same-arena mode switches reuse the loaded world without a fade. The loaded world's
 * mode Finished and Restarted events move the state between InGame and Results.
 */
using System;
using System.Collections;
using HeadPoper.Core.Arena;
using HeadPoper.Core.Bootstrap;
using UnityEngine;

namespace HeadPoper.Core.Flow
{
    /// <summary>
    /// Owns the top-level lifecycle: booting into the menu, starting sessions,
    /// restarting, and returning to the menu, with a fade between each.
    ///
    /// Lives on the bootstrapper object (see <see cref="GameBootstrapper"/>), so
    /// none of this is a scene transition. UI calls the static surface below;
    /// this class reacts to the world's game mode events.
    /// </summary>
    public sealed class GameFlow : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize. OnDestroy clears it only if it still points at this object.
        /// </summary>
        private static GameFlow _instance;

        private AppServices _app;
        private WorldBuilder _builder;
        private FlowSettings _settings;
        private ScreenFader _fader;

        private FlowState _state;
        private GameContext _world;
        private SessionRequest _session;
        /// <summary>
        /// Unlike _session, this survives TeardownWorld and ShowMenuNow. It picks the menu
        /// background when settings name no menu arena.
        /// </summary>
        private SessionRequest _lastSession;
        /// <summary>
        /// True from the start of LoadRoutine or MenuRoutine until the world has been swapped, and
        /// blocks every request. It is cleared before the closing fade-in, so a request can be
        /// accepted while the screen is still clearing.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// These delegates are subscribed in LoadRoutine and removed in TeardownWorld.
        /// </summary>
        private Action _onFinished;
        private Action _onRestarted;

        public static FlowState State =>
            _instance != null ? _instance._state : FlowState.Boot;

        public static SessionRequest CurrentSession =>
            _instance != null ? _instance._session : null;

        /// <summary>The last session that was played, kept to return to the menu.</summary>
        public static SessionRequest LastSession =>
            _instance != null ? _instance._lastSession : null;

        public static GameContext World =>
            _instance != null ? _instance._world : null;

        public static bool IsTransitioning => _instance != null && _instance._busy;

        public static FlowSettings Settings =>
            _instance != null ? _instance._settings : null;

        /// <summary>
        /// Returns true as soon as a load coroutine starts, even if Build later fails. Returns
        /// false when there is no instance, when busy, for a null request or unknown arena, or when
        /// an in-place mode switch fails.
        /// </summary>
        public static bool StartSession(SessionRequest request)
        {
            return _instance != null && _instance.RequestStart(request);
        }

        public static bool ReturnToMenu()
        {
            return _instance != null && _instance.RequestMenu();
        }

        public static bool Retry()
        {
            return _instance != null && _instance.RequestRetry();
        }

        /// <summary>
        /// Settings are saved before quitting. This works even without a GameFlow instance.
        /// </summary>
        public static void Quit()
        {
            SettingsStore.Save();
            Application.Quit();
        }

        /// <summary>
        /// Null settings fall back to defaults. The fader starts opaque, so the first frame is
        /// black. SetState(Boot) always raises the event, because Boot skips the same-state check.
        /// </summary>
        internal void Initialize(AppServices app, WorldBuilder builder, FlowSettings settings)
        {
            _instance = this;

            _app = app;
            _builder = builder;
            _settings = settings ?? new FlowSettings();
            _fader = ScreenFader.Create(app.Root);

            _onFinished = OnModeFinished;
            _onRestarted = OnModeRestarted;

            SetState(FlowState.Boot);
        }

        /// <summary>
        /// A valid start argument loads straight into a session, and its LoadRoutine does the
        /// fade-in. Otherwise the menu is set up under the black screen and then faded in.
        /// </summary>
        internal void CompleteBoot()
        {
            var requested = ParseStartArgument();
            if (requested != null && RequestStart(requested))
            {
                return;
            }

            ShowMenuNow();
            StartCoroutine(_fader.FadeTo(0f, _settings.fadeInSeconds));
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // ---------------------------------------------------------------- requests

        private bool RequestStart(SessionRequest request)
        {
            if (_busy || request == null)
            {
                return false;
            }

            if (!_app.Arenas.TryGet(request.ArenaId, out var arena))
            {
                Debug.LogError($"[HeadPoper] GameFlow: unknown arena '{request.ArenaId}'.");
                return false;
            }

            // Same arena already loaded: switch mode in place, no reload.
            if (_world != null && (_state == FlowState.InGame || _state == FlowState.Results) &&
                ReferenceEquals(_world.ArenaDefinition, arena))
            {
                // A failed switch leaves the current world and state untouched. The arena match is
                // by object identity with the registry entry.
                if (!SelectMode(request))
                {
                    return false;
                }

                SetState(FlowState.InGame);
                CursorLock.Lock();
                return true;
            }

            // A different arena, or no loaded world, takes the full fade-and-rebuild path.
            StartCoroutine(LoadRoutine(arena, request));
            return true;
        }

        private bool RequestMenu()
        {
            // Only a session can be left for the menu. Loading counts as a session, but _busy
            // already blocks it.
            if (_busy || _state == FlowState.MainMenu || _state == FlowState.Boot)
            {
                return false;
            }

            StartCoroutine(MenuRoutine());
            return true;
        }

        private bool RequestRetry()
        {
            // Restarts the mode in place, with no fade or rebuild. It also returns from Results to
            // InGame.
            if (_busy || _world == null || _world.Modes == null)
            {
                return false;
            }

            _world.Modes.Restart();
            SetState(FlowState.InGame);
            CursorLock.Lock();
            return true;
        }

        // ---------------------------------------------------------------- routines

        private IEnumerator LoadRoutine(ArenaDefinition arena, SessionRequest request)
        {
            // The screen is fully black before anything is destroyed or built.
            _busy = true;
            yield return _fader.FadeTo(1f, _settings.fadeOutSeconds);

            SetState(FlowState.Loading);
            if (_world != null)
            {
                TeardownWorld();
                yield return null; // let destroyed objects actually go
            }

            // If Build throws, _world stays null because the old world was already torn down, and
            // the menu is shown. A failure after Build returned still leads to InGame.
            try
            {
                _world = _builder.Build(arena, request);

                if (_world.Modes != null)
                {
                    _world.Modes.Finished += _onFinished;
                    _world.Modes.Restarted += _onRestarted;
                }

                // The world is in; now apply the mode. Modules were already
                // installed inside Build.
                if (!SelectMode(request))
                {
                    // A requested mode is only honoured when it can be applied;
                    // otherwise fall back to the arena default.
                    SelectMode(request.WithMode(null));
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            _busy = false;

            if (_world == null)
            {
                ShowMenuNow();
            }
            else
            {
                SetState(FlowState.InGame);
                CursorLock.Lock();
            }

            yield return _fader.FadeTo(0f, _settings.fadeInSeconds);
        }

        private IEnumerator MenuRoutine()
        {
            // Same fade-out and teardown as loading, but it ends in the menu. The one-frame wait
            // lets the deferred Object.Destroy finish first.
            _busy = true;
            yield return _fader.FadeTo(1f, _settings.fadeOutSeconds);

            SetState(FlowState.Loading);
            TeardownWorld();
            yield return null;

            _busy = false;
            ShowMenuNow();
            yield return _fader.FadeTo(0f, _settings.fadeInSeconds);
        }

        private void ShowMenuNow()
        {
            _session = null;

            // menuArenaId takes precedence over the last played arena. A null result leaves the
            // current theme.
            var background = _app.Arenas.GetOrDefault(_settings.menuArenaId ?? _lastSession?.ArenaId);
            if (background != null)
            {
                _app.Rendering.ApplyTheme(background.theme, null);
            }

            CursorLock.Unlock();
            SetState(FlowState.MainMenu);
        }

        private bool SelectMode(SessionRequest request)
        {
            if (_world == null || _world.Modes == null)
            {
                return false;
            }

            // On failure _session, _lastSession and the world's Request keep their old values.
            if (!_world.Modes.SelectMode(request.ModeId, request))
            {
                Debug.LogWarning($"[HeadPoper] GameFlow: unknown mode '{request.ModeId}'.");
                return false;
            }

            // A request with a null ModeId is stored with the mode the world actually selected, so
            // LastSession names a concrete mode. WithMode also drops Payload.
            _session = request.ModeId != null ? request : request.WithMode(_world.Modes.CurrentModeId);
            _lastSession = _session;
            _world.Request = _session;
            return true;
        }

        private void TeardownWorld()
        {
            if (_world == null)
            {
                return;
            }

            // Handlers are removed before Teardown calls Modes.Shutdown, so events raised during
            // shutdown no longer reach this flow.
            if (_world.Modes != null)
            {
                _world.Modes.Finished -= _onFinished;
                _world.Modes.Restarted -= _onRestarted;
            }

            _builder.Teardown(_world);
            _world = null;
            _session = null;
        }

        // --------------------------------------------------------------- reactions

        private void OnModeFinished()
        {
            // Ignored outside InGame, for example while Loading or already in Results.
            if (_state == FlowState.InGame)
            {
                SetState(FlowState.Results);
            }
        }

        private void OnModeRestarted()
        {
            if (_state == FlowState.Results)
            {
                SetState(FlowState.InGame);
            }
        }

        private void SetState(FlowState state)
        {
            // Repeating the same state raises nothing, except for Boot. RequestRetry can set
            // InGame and then OnModeRestarted tries again without a duplicate event.
            if (_state == state && state != FlowState.Boot)
            {
                return;
            }

            _state = state;
            GameEvents.RaiseFlowStateChanged(state);
        }

        // ------------------------------------------------------------------ startup

        /// <summary>
        /// Parses an optional <c>mode@arena</c> startup request that follows the
        /// configured start argument; a normal launch boots to the menu.
        /// </summary>
        private SessionRequest ParseStartArgument()
        {
            var args = Environment.GetCommandLineArgs();
            // The bound of Length - 1 ignores the flag when it is the last argument, since no
            // value follows it. The flag matches case-insensitively.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (!string.Equals(args[i], _settings.startArgument, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = args[i + 1];
                // "m@a" gives mode m and arena a. A value with no '@' gets arena "yard". "m@a@b"
                // ignores everything after the second part.
                var parts = value.Split('@');

                string modeId = parts[0];
                string arenaId = parts.Length > 1 ? parts[1] : "yard";
                return new SessionRequest(modeId, arenaId);
            }

            return null;
        }

        /// <summary>
        /// Clears a stale instance when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance = null;
        }
    }
}

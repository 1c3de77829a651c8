/*
 * Builds and drives the menu shell: a full-screen UI root that creates every menu screen once,
 * keeps a navigation stack of them, and shows or hides the whole set as the game flow enters or
 * leaves the main menu. Screens move through Push, Back, PopTo and Bury, which switch each
 * screen's reveal and keyboard focus. ShowMenu and ShowRoute rebuild the stack from a route that
 * was queued earlier or passed in. After each navigation, LateUpdate runs a deferred audit once
 * all reveals have settled; it checks that only the top screen is drawn or takes input, and
 * repairs the screens if not. The settings screen can also open as an overlay over gameplay, with
 * its own dim and a callback on close.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Only one live instance is tracked in _instance. Build registers it, and OnDestroy clears it
    /// only if it is still this one.
    /// </summary>
    public sealed class FrontEnd : MonoBehaviour
    {
        private static FrontEnd _instance;
        /// <summary>
        /// Route used by the next ShowMenu. ShowMenu resets it to Title after reading it, so a
        /// queued route is applied once.
        /// </summary>
        private static MenuRoute _pendingRoute;

        /// <summary>
        /// Navigation stack whose last element is the top. Push and Bury remove a screen before
        /// re-adding it, so a screen never appears twice.
        /// </summary>
        private readonly List<MenuScreen> _stack = new List<MenuScreen>(8);
        /// <summary>
        /// Every screen made by Add, in build order. The audit and Repair scan this list, not the
        /// stack, so screens left half-shown off the stack are still caught.
        /// </summary>
        private readonly List<MenuScreen> _all = new List<MenuScreen>(16);

        private AppServices _app;
        private MenuBackground _background;
        private RectTransform _screens;
        private Image _overlayDim;
        private UiReveal _overlayReveal;
        private RectTransform _hints;

        /// <summary>
        /// Set by RequestAudit and consumed in LateUpdate. _auditWhere is only a label for the log.
        /// </summary>
        private bool _auditPending;
        private string _auditWhere;
        /// <summary>
        /// Nesting counter. While it is above zero, RequestAudit ignores calls, so a multi-push
        /// rebuild records one audit at the end instead of one per push.
        /// </summary>
        private int _depth;

        private Action _overlayClosed;
        /// <summary>
        /// True while settings are shown over gameplay. It keeps the menu alive through non-menu
        /// flow states and turns Back into closing the overlay.
        /// </summary>
        private bool _overlay;
        private bool _visible;

        public AppServices App => _app;

        public TitleScreen Title { get; private set; }
        public ModeSelectScreen Modes { get; private set; }
        public ArenaSelectScreen Arenas { get; private set; }
        public LoadoutScreen Loadout { get; private set; }
        public ChallengesScreen Challenges { get; private set; }
        public ArmoryScreen Armory { get; private set; }
        public SettingsScreen Settings { get; private set; }
        public StatsScreen Stats { get; private set; }
        public AchievementsScreen Achievements { get; private set; }
        public DefenseUpgradesScreen DefenseUpgrades { get; private set; }
        public MultiplayerScreen Multiplayer { get; private set; }
        public HostScreen Host { get; private set; }
        public JoinScreen Join { get; private set; }
        public LobbyScreen Lobby { get; private set; }

        // Current SETUP. Lives here; screens share it.
        public PlaySetup Setup { get; } = new PlaySetup();

        public static FrontEnd Current => _instance;
        public static bool OverlayOpen => _instance != null && _instance._overlay;

        /// <summary>
        /// Null when the stack is empty, which happens while the menu is hidden.
        /// </summary>
        public MenuScreen Top => _stack.Count > 0 ? _stack[_stack.Count - 1] : null;
        public IReadOnlyList<MenuScreen> Screens => _all;

        /// <summary>
        /// Incremented each time a deferred audit in LateUpdate fails.
        /// </summary>
        public static int InvariantFailures { get; private set; }

        /// <summary>
        /// Only stores the route. It takes effect at the next ShowMenu, when the flow next enters
        /// MainMenu.
        /// </summary>
        public static void RouteNextMenu(MenuRoute route)
        {
            _pendingRoute = route;
        }

        /// <summary>
        /// Creates a fully stretched child of app.UiRoot, adds the component and builds it at once,
        /// so all screens exist when this returns.
        /// </summary>
        public static FrontEnd Create(AppServices app)
        {
            var root = UiFactory.Rect("FrontEnd", app.UiRoot);
            UiFactory.Stretch(root, 0f, 0f, 0f, 0f);
            var front = root.gameObject.AddComponent<FrontEnd>();
            front.Build(app);
            return front;
        }

        // ==================================================================
        // Build
        // ==================================================================
        private void Build(AppServices app)
        {
            // The static instance is assigned before any screen is created or initialised.
            _instance = this;
            _app = app;

            _background = MenuBackground.Create((RectTransform)transform, app);

            // Overlay-only dim (settings over gameplay).
            _overlayDim = UiKit.Fill(transform, new Color(0.010f, 0.012f, 0.020f, 0.97f), "OverlayDim");
            UiFactory.Stretch(_overlayDim.rectTransform, 0f, 0f, 0f, 0f);
            _overlayDim.raycastTarget = true;
            _overlayReveal = UiReveal.On(_overlayDim.rectTransform, Vector2.zero, 1f);
            _overlayReveal.SetInstant(false);

            // Parent of every screen. CheckScreens also uses it to tell focus inside menu screens
            // from focus on the hints or elsewhere.
            _screens = UiKit.Rect("Screens", transform);
            UiFactory.Stretch(_screens, 0f, 0f, 0f, 0f);

            Title = Add<TitleScreen>("Title");
            Modes = Add<ModeSelectScreen>("ModeSelect");
            Arenas = Add<ArenaSelectScreen>("ArenaSelect");
            Loadout = Add<LoadoutScreen>("Loadout");
            Challenges = Add<ChallengesScreen>("Challenges");
            Armory = Add<ArmoryScreen>("Armory");
            Settings = Add<SettingsScreen>("Settings");
            Stats = Add<StatsScreen>("Stats");
            Achievements = Add<AchievementsScreen>("Achievements");
            DefenseUpgrades = Add<DefenseUpgradesScreen>("DefenseUpgrades");
            Multiplayer = Add<MultiplayerScreen>("Multiplayer");
            Host = Add<HostScreen>("Host");
            Join = Add<JoinScreen>("Join");
            Lobby = Add<LobbyScreen>("Lobby");

            // The hints are built after the screens, so they are a later sibling. The front end
            // starts hidden until the flow state says otherwise.
            BuildHints();
            gameObject.SetActive(true);
            SetVisible(false);

            // Subscribing and then applying the current state at once means a front end created
            // while already in MainMenu shows the menu without waiting for a change event.
            GameEvents.FlowStateChanged += OnFlowStateChanged;
            OnFlowStateChanged(GameFlow.State);
        }

        /// <summary>
        /// Each screen gets its own rect under _screens, is initialised with this front end, is
        /// deactivated and is recorded in _all.
        /// </summary>
        private T Add<T>(string screenName) where T : MenuScreen
        {
            var node = UiFactory.Rect(screenName, _screens);
            var screen = node.gameObject.AddComponent<T>();
            screen.Init(this);
            node.gameObject.SetActive(false);
            _all.Add(screen);
            return screen;
        }

        // Key hints shown with the menu.
        private void BuildHints()
        {
            _hints = UiKit.Rect("Hints", transform);
            // Anchored bottom-left, offset 96 by 40, in a 900 by 26 strip.
            UiFactory.Place(_hints, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(96f, 40f), new Vector2(900f, 26f));
            float x = 0f;
            // Each Hint call returns the x where the next hint starts. The arrows hint has no
            // action, so it gets no click area.
            x = Hint(x, "ESC", "BACK", () => { if (Current != null) Back(); });
            x = Hint(x, "ENTER", "SELECT", SubmitFocused);
            Hint(x, "↑↓←→", "NAVIGATE", null);
        }

        // The key caps above are part of the menu, not decoration: a click
        // here is the same as the key. Arrows have no action of their own
        // (moving focus is native) and SELECT is what focus does on Enter.
        private static void SubmitFocused()
        {
            // Sends a submit event to the selected object, as Enter would. With nothing selected,
            // or the selection inactive, nothing happens.
            var system = EventSystem.current;
            var target = system != null ? system.currentSelectedGameObject : null;
            if (target != null && target.activeInHierarchy)
            {
                ExecuteEvents.Execute(target, new BaseEventData(system), ExecuteEvents.submitHandler);
            }
        }

        /// <summary>
        /// The label width is estimated from its character count. For "BACK" with a cap of width w
        /// starting at 0: the label starts at w+10, and the end is w+10+4*10+34 = w+84. The click
        /// area starts at -6 and is w+68 wide.
        /// </summary>
        private float Hint(float x, string key, string label, Action onClick)
        {
            float start = x;
            var cap = UiKit.KeyCap(_hints, key, 24f);
            UiFactory.Place(cap, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0f), cap.sizeDelta);
            x += cap.sizeDelta.x + 10f;
            var text = UiKit.Text(_hints, label, 13, UiFont.Bold, UiTheme.TextMute, TextAnchor.MiddleLeft, 14f, "Label");
            UiFactory.Place(text.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(140f, 24f));
            float end = x + label.Length * 10f + 34f;
            if (onClick != null)
            {
                var area = UiKit.Rect("Click_" + label, _hints);
                UiFactory.Place(area, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(start - 6f, 0f), new Vector2(end - start - 16f, 32f));
                // The fully transparent image gives the area a raycast target, so the pointer
                // handlers below receive events while nothing is drawn.
                area.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
                area.gameObject.AddComponent<HintClick>().Init(text, onClick);
            }
            return end;
        }
        /// <summary>
        /// Brightens the label on hover and mutes it again on exit. A left click plays the click
        /// sound and then runs the action; other buttons are ignored.
        /// </summary>
        private sealed class HintClick : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            private Text _label;
            private Action _onClick;
            public void Init(Text label, Action onClick) { _label = label; _onClick = onClick; }
            public void OnPointerEnter(PointerEventData e) { if (_label != null) _label.color = UiTheme.Text; }
            public void OnPointerExit(PointerEventData e) { if (_label != null) _label.color = UiTheme.TextMute; }
            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left) return;
                UiAudio.Play(UiSound.Click);
                _onClick?.Invoke();
            }
        }

        private void OnDestroy()
        {
            // Clears the static only if it still points here, so a newer front end stays
            // registered.
            GameEvents.FlowStateChanged -= OnFlowStateChanged;
            if (_instance == this) _instance = null;
        }

        // ==================================================================
        // Flow
        // ==================================================================
        private void OnFlowStateChanged(FlowState state)
        {
            // Entering MainMenu drops any overlay without running its close callback, then
            // rebuilds the menu. Other states hide everything unless the settings overlay is open,
            // which lets the overlay persist over gameplay.
            if (state == FlowState.MainMenu)
            {
                CloseOverlayImmediate();
                ShowMenu();
            }
            else if (!_overlay)
            {
                HideAll();
            }
        }

        private void ShowMenu()
        {
            // Raised so the pushes below skip their own audits. One audit is requested after the
            // decrement.
            _depth++;
            SetVisible(true);
            _background.SetActive(true);
            _hints.gameObject.SetActive(true);
            ClearStack();

            var route = _pendingRoute;
            _pendingRoute = MenuRoute.Title;

            // Title is always the base of the stack, and Back never pops the last entry.
            Push(Title, animate: false);
            // Loadout is used only if the last session restores. Otherwise no branch below matches
            // and the menu stays on Title. On success the stack is Title, Modes, Arenas, Loadout,
            // and only Loadout animates in.
            if (route == MenuRoute.Loadout && Setup.RestoreFromLastSession())
            {
                Push(Modes, animate: false);
                Push(Arenas, animate: false);
                Push(Loadout, animate: true);
            }
            else if (route == MenuRoute.Challenges)
            {
                Push(Challenges);
            }
            else if (route == MenuRoute.Multiplayer || route == MenuRoute.Lobby)
            {
                PushMultiplayer(lobby: route == MenuRoute.Lobby);
            }
            _depth--;
            RequestAudit("show-menu " + route);
        }

        // When the session is already live we skip the host page entirely.
        private void PushMultiplayer(bool lobby)
        {
            // A Lobby route without an online session falls back to the Multiplayer page. Modes is
            // pushed unanimated as the parent.
            bool online = Net.NetSession.Current != null && Net.NetSession.Current.Status == Net.NetStatus.Online;
            Push(Modes, false);
            if (lobby && online)
            {
                // Stack becomes Title, Modes, Multiplayer, Lobby, so Back from Lobby lands on
                // Multiplayer.
                Bury(Multiplayer);
                Push(Lobby);
            }
            else
            {
                Push(Multiplayer);
            }
        }

        // Put a screen on the stack so Back from it returns to the menu,
        // without showing it (the lobby arrives already filled).
        private void Bury(MenuScreen screen)
        {
            // Snaps the current top hidden unless it is the buried screen itself. The buried
            // screen becomes top but gets no OnShow; its reveal is snapped hidden until the next
            // push covers it.
            var top = Top;
            if (top != null && top != screen)
            {
                top.OnHide();
                top.Reveal.SetInstant(false);
            }
            _stack.Remove(screen);
            _stack.Add(screen);
            screen.Reveal.SetInstant(false);
        }

        // Notification clicked while already at the main menu.
        public void ShowRoute(MenuRoute route)
        {
            // When the menu can't be rebuilt now, the route is stored and applied by the next
            // ShowMenu.
            if (GameFlow.State != FlowState.MainMenu || !_visible || _overlay)
            {
                _pendingRoute = route;
                return;
            }
            _depth++;
            // Unlike ShowMenu there is no Loadout branch here; Title and Loadout routes both leave
            // just Title.
            ClearStack();
            Push(Title, animate: false);
            if (route == MenuRoute.Multiplayer || route == MenuRoute.Lobby) PushMultiplayer(lobby: route == MenuRoute.Lobby);
            else if (route == MenuRoute.Challenges) Push(Challenges);
            _depth--;
            RequestAudit("route " + route);
        }

        private void HideAll()
        {
            ClearStack();
            SetVisible(false);
            Deselect();
        }

        // ==================================================================
        // Navigation stack
        // ==================================================================
        private void SetVisible(bool visible)
        {
            // The backdrop shows only when visible without an overlay. Hiding also snaps the
            // overlay dim off.
            _visible = visible;
            _screens.gameObject.SetActive(visible);
            _background.SetActive(visible && !_overlay);
            _hints.gameObject.SetActive(visible);
            if (!visible) _overlayReveal.SetInstant(false);
        }

        /// <summary>
        /// Calls OnHide on every stacked screen, buried ones included, and snaps their reveals
        /// hidden without animation.
        /// </summary>
        private void ClearStack()
        {
            for (int i = 0; i < _stack.Count; i++)
            {
                _stack[i].OnHide();
                _stack[i].Reveal.SetInstant(false);
            }
            _stack.Clear();
        }

        /// <summary>
        /// A null screen or the current top is ignored. A screen already deeper in the stack is
        /// moved to the top, and the screens that were above it stay in place. The outgoing screen
        /// slides left (offset -80) and fades over 0.16 s or snaps. The incoming one enters from
        /// +80.
        /// </summary>
        public void Push(MenuScreen screen, bool animate = true)
        {
            if (screen == null) return;
            var previous = Top;
            if (previous == screen) return;

            if (_stack.Contains(screen)) _stack.Remove(screen);

            if (previous != null)
            {
                previous.OnHide();
                previous.Reveal.SetOffset(new Vector2(-80f, 0f));
                if (animate) previous.Reveal.Hide(0.16f);
                else previous.Reveal.SetInstant(false);
            }

            _stack.Add(screen);
            ShowScreen(screen, new Vector2(80f, 0f), animate);
            if (animate) UiAudio.Play(UiSound.Whoosh);
            RequestAudit("push " + screen.name);
        }

        /// <summary>
        /// Order matters. The top screen may consume Back through HandleBack first; then an open
        /// overlay closes as a whole; then the last entry, Title, is never popped. An empty stack
        /// reaches the count check and does nothing.
        /// </summary>
        public void Back()
        {
            var top = Top;
            if (top != null && top.HandleBack()) return;
            if (_overlay)
            {
                CloseOverlay();
                return;
            }
            if (_stack.Count <= 1) return;

            _stack.RemoveAt(_stack.Count - 1);
            top.OnHide();
            // The mirror of Push: the outgoing screen slides right, and the revealed one comes in
            // from the left.
            top.Reveal.SetOffset(new Vector2(80f, 0f));
            top.Reveal.Hide(0.16f);
            UiAudio.Play(UiSound.Back);

            ShowScreen(Top, new Vector2(-80f, 0f), animate: true);
            RequestAudit("back to " + (Top != null ? Top.name : "-"));
        }

        public void BackToTitle()
        {
            // If HandleBack keeps returning true the count never drops, so the guard stops the
            // loop after 16 calls.
            int guard = 16;
            while (_stack.Count > 1 && guard-- > 0) Back();
        }

        // Jump straight to an ancestor rather than backing out one page at a time.
        public void PopTo(MenuScreen target)
        {
            // Ignored during the overlay or while hidden. A target not on the stack is pushed
            // instead.
            if (target == null || _overlay || !_visible) return;
            int index = _stack.IndexOf(target);
            if (index < 0)
            {
                Push(target);
                return;
            }
            if (index == _stack.Count - 1) return;

            var top = Top;
            // Removes top-down. Only the old top animates out; screens between snap hidden. For
            // example, with Title, Modes, Arenas, Loadout, PopTo(Modes) animates Loadout out,
            // snaps Arenas and shows Modes from the left.
            for (int i = _stack.Count - 1; i > index; i--)
            {
                var screen = _stack[i];
                _stack.RemoveAt(i);
                screen.OnHide();
                if (screen == top)
                {
                    screen.Reveal.SetOffset(new Vector2(80f, 0f));
                    screen.Reveal.Hide(0.16f);
                }
                else screen.Reveal.SetInstant(false);
            }
            UiAudio.Play(UiSound.Back);
            ShowScreen(target, new Vector2(-80f, 0f), animate: true);
            RequestAudit("pop to " + target.name);
        }

        private void ShowScreen(MenuScreen screen, Vector2 from, bool animate)
        {
            // Moving the screen to last sibling draws it above the others, and the hints are kept
            // above it.
            screen.transform.SetAsLastSibling();
            if (_hints != null) _hints.SetAsLastSibling();
            screen.OnShow();
            // If OnShow pushed or backed elsewhere, the outer call stops so it doesn't animate or
            // focus a screen that is no longer on top.
            if (Top != screen) return; // OnShow may route back/elsewhere
            screen.Reveal.SetOffset(from);
            if (animate)
            {
                screen.Reveal.SetInstant(false);
                screen.Reveal.Show(0.04f, 0.32f);
                screen.PlayStagger();
            }
            else
            {
                screen.Reveal.SetInstant(true);
                screen.PlayStagger();
            }
            // The backdrop depends on the shown screen's WantsBackdrop as well as on visibility
            // and overlay state.
            _background.SetActive(_visible && !_overlay && screen.WantsBackdrop);
            Focus(screen.DefaultSelection);
        }

        // ==================================================================
        // Invariant audit
        // ==================================================================
        private void RequestAudit(string where)
        {
            // If several calls arrive before LateUpdate, the last label wins.
            if (_depth > 0) return;
            _auditPending = true;
            _auditWhere = where;
        }

        private void LateUpdate()
        {
            // While hidden, a pending audit is kept, not dropped.
            if (!_auditPending || !_visible) return;

            // Wait until every reveal has finished before judging.
            for (int i = 0; i < _all.Count; i++)
            {
                // An enabled reveal on an active screen is taken as still animating, so the audit
                // waits another frame.
                if (_all[i].Reveal.enabled && _all[i].gameObject.activeInHierarchy) return;
            }
            _auditPending = false;
            // On failure it counts, logs and repairs once. The repair is not re-audited.
            if (CheckScreens(_auditWhere, null, out string detail)) return;
            InvariantFailures++;
            Debug.LogWarning("[FrontEnd] screen invariant broken after '" + _auditWhere + "': " + detail);
            Repair();
        }

        /// <summary>
        /// Counts active screens that are drawn (alpha above 0.01) or take input (blocksRaycasts or
        /// interactable). It passes only if there is at most one of each, any such screen is the
        /// top, and focus is valid. While hidden, top is null, so any drawn screen fails. The
        /// detail is always filled; report gets a line only on failure.
        /// </summary>
        public bool CheckScreens(string where, StringBuilder report, out string detail)
        {
            var sb = new StringBuilder();
            int visible = 0;
            int interactive = 0;
            bool topOk = true;

            var top = _visible ? Top : null;
            for (int i = 0; i < _all.Count; i++)
            {
                var screen = _all[i];
                if (!screen.gameObject.activeInHierarchy) continue;
                var group = screen.Reveal.Group;
                bool seen = group.alpha > 0.01f;
                bool active = group.blocksRaycasts || group.interactable;
                if (!seen && !active) continue;
                if (seen) visible++;
                if (active) interactive++;
                if (screen != top) topOk = false;
                sb.Append(screen.name)
                    .Append(seen ? " visible" : string.Empty)
                    .Append(active ? " interactive" : string.Empty)
                    .Append(" a=").Append(group.alpha.ToString("0.00"))
                    .Append("; ");
            }

            // Keyboard focus must sit inside the top screen.
            bool focusOk = true;
            var eventSystem = EventSystem.current;
            var selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            // Only selections under _screens are judged, so focus on the hints or elsewhere never
            // fails the check.
            if (_visible && selected != null && selected.activeInHierarchy
                && top != null
                && selected.transform.IsChildOf(_screens)
                && !selected.transform.IsChildOf(top.transform))
            {
                focusOk = false;
                sb.Append("focus on '").Append(selected.name).Append("' outside top; ");
            }
            sb.Append("top=").Append(top != null ? top.name : "-")
                .Append(" stack=").Append(_stack.Count);

            detail = sb.ToString();
            bool ok = visible <= 1 && interactive <= 1 && topOk && focusOk;
            if (!ok && report != null)
            {
                report.AppendLine("[UiAudit] " + where + ": SCREEN STACK " + detail);
            }
            return ok;
        }

        private void Repair()
        {
            // Snaps every active non-top screen hidden and refocuses the top. The top's own reveal
            // is left as it is.
            var top = Top;
            for (int i = 0; i < _all.Count; i++)
            {
                var screen = _all[i];
                if (screen != top && screen.gameObject.activeSelf) screen.Reveal.SetInstant(false);
            }
            if (top != null) Focus(top.DefaultSelection);
        }

        // ==================================================================
        // Settings overlay (from pause)
        // ==================================================================
        public static bool OpenSettingsOverlay(Action onClosed)
        {
            // Returns false when no front end exists, so the caller knows nothing opened.
            if (_instance == null) return false;
            _instance.OpenOverlay(onClosed);
            return true;
        }

        private void OpenOverlay(Action onClosed)
        {
            // The flag is set before SetVisible so the backdrop stays off. The dim and backdrop
            // are then moved first among the siblings, behind the screens. Settings is the only
            // stacked screen, so Back from it closes the overlay.
            _overlay = true;
            _overlayClosed = onClosed;
            ClearStack();
            SetVisible(true);
            // The overlay's own dim replaces the menu backdrop.
            _background.SetActive(false);
            _overlayReveal.Show(0f, 0.20f);
            _overlayDim.transform.SetAsFirstSibling();
            _background.transform.SetAsFirstSibling();
            Push(Settings);
        }

        private void CloseOverlay()
        {
            // The callback is captured before CloseOverlayImmediate clears it, and runs after the
            // menu is hidden.
            var closed = _overlayClosed;
            CloseOverlayImmediate();
            UiAudio.Play(UiSound.Back);
            closed?.Invoke();
        }

        private void CloseOverlayImmediate()
        {
            // Does nothing if no overlay is open, and never runs the close callback.
            if (!_overlay) return;
            _overlay = false;
            _overlayClosed = null;
            HideAll();
        }

        // ==================================================================
        // Input
        // ==================================================================
        private void Update()
        {
            if (!_visible) return;
            // While a Yes/No dialog or the reset dialog is open the menu handles no keys, including
            // Pause and focus restore.
            if (NetMessageDialog.IsOpen || ResetProgressDialog.IsOpen) return; // a dialog is up: its keys, not the menu's

            // Pause acts as Back in the menu.
            if (GameFlow.State == FlowState.MainMenu && !GameFlow.IsTransitioning
                && _app.Input.Pause.WasPressedThisFrame())
            {
                Back();
            }

            var system = EventSystem.current;
            if (system == null) return;

            var selected = system.currentSelectedGameObject;
            // Focus is restored only when nothing active is selected. The first arrow or Tab press
            // then lands on the top screen's default instead of moving.
            if (selected != null && selected.activeInHierarchy) return;

            // Keyboard onto a page that lost its pointer focus: restore it.
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            if (keyboard.upArrowKey.wasPressedThisFrame
                || keyboard.downArrowKey.wasPressedThisFrame
                || keyboard.leftArrowKey.wasPressedThisFrame
                || keyboard.rightArrowKey.wasPressedThisFrame
                || keyboard.tabKey.wasPressedThisFrame)
            {
                Focus(Top != null ? Top.DefaultSelection : null);
            }
        }

        public static void Focus(Selectable target)
        {
            var system = EventSystem.current;
            if (system == null) return;
            // An inactive or disabled target clears the selection instead of selecting it.
            system.SetSelectedGameObject(target != null && target.isActiveAndEnabled ? target.gameObject : null);
        }

        private static void Deselect()
        {
            var system = EventSystem.current;
            if (system != null) system.SetSelectedGameObject(null);
        }

        // ==================================================================
        // Play
        // ==================================================================
        public bool StartPlay()
        {
            // A null request returns false with no sound and no save. The mode and arena are saved
            // before the start attempt, so they persist even if the start is denied.
            var request = Setup.ToRequest();
            if (request == null) return false;
            UiPrefs.LastModeId = Setup.ModeId;
            UiPrefs.LastArenaId = Setup.ArenaId;
            UiPrefs.Save();
            bool started = GameFlow.StartSession(request);
            UiAudio.Play(started ? UiSound.Start : UiSound.Deny);
            if (started) Deselect();
            return started;
        }

        /// <summary>
        /// SubsystemRegistration runs before scene load, resetting statics that survive play
        /// sessions when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance = null;
            _pendingRoute = MenuRoute.Title;
        }
    }

    // The UI shell is part of the persistent app: it survives flow transitions.
    [GameModule(Order = 900)]
    public sealed class FrontEndModule : IPersistentModule
    {
        public void Install(AppServices app)
        {
            // Prefs are loaded and UiAudio is created before the front end. Create may already
            // show the menu and push screens, which can play sounds.
            UiPrefs.Load();
            UiAudio.Create(app.SystemsRoot);
            FrontEnd.Create(app);
        }
    }
}

/*
 * Builds and runs the multiplayer waiting room. Build lays out fixed player rows, a settings card
 * the host can edit, a join-code card and a footer call to action. Refresh rewrites all of them
 * from NetSession.Current, its replicated match state and NetPlayer.All. Refresh runs only when
 * _dirty is set, which happens on the LobbyChanged signal, on a one-second poll in Update, after
 * host edits and after a copy. Host stepper presses go through HostStep into
 * NetHost.ApplySettings. The CTA starts the match for the host or toggles ready for a client, and
 * a session that has gone offline pops back to the multiplayer menu.
 */
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Net;
using HeadPoper.Progression;
using HeadPoper.Weapons;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The waiting room. Everyone sees the roster and ready state; the host sees the same screen as a
    /// control surface — mode, arena, size and limits editable right here through
    /// <see cref="NetHost.ApplySettings"/>, plus a CTA that reads START against readiness. A new mode or
    /// arena resets everyone's ready flag.
    /// Refreshes on the shared <see cref="NetEvents.LobbyChanged"/> signal rather than per frame
    /// everywhere; the ping column still ticks on one slow poll. Leaving disconnects.
    /// </summary>
    public sealed class LobbyScreen : MenuScreen
    {
        /// <summary>
        /// One Row is built up front for each possible player, and row i shows NetPlayer.All[i].
        /// Refresh hides rows past the player count and never creates or destroys them, so players
        /// beyond MaxPlayers get no row.
        /// </summary>
        readonly List<Row> _rows = new List<Row>(MaxPlayers);
        /// <summary>
        /// The list the arena stepper cycles through. OnShow rebuilds it from the app's arena list,
        /// keeping only entries whose defense is null.
        /// </summary>
        readonly List<ArenaDefinition> _arenas = new List<ArenaDefinition>(8);

        Text _count;
        Text _settingsNote;
        UiStepper _modeStep;
        UiStepper _arenaStep;
        UiStepper _maxStep;
        UiStepper _killStep;
        UiStepper _timeStep;

        Text _code;
        Text _codeCaption;
        Button _copy;
        Text _copyLabel;
        /// <summary>
        /// Unscaled time until which the copy button reads COPIED. Refresh compares against it, so
        /// the label goes back to COPY on the first refresh after it passes, at most about one poll
        /// interval late.
        /// </summary>
        float _copiedUntil;
        Text _loadout;
        Button _cta;
        Text _ctaLabel;
        Text _ctaNote;

        /// <summary>
        /// Makes sure the LobbyChanged handler is added once in OnShow and removed once, whether by
        /// OnHide or OnDestroy.
        /// </summary>
        bool _subscribed;
        /// <summary>
        /// Starts true so the first Update refreshes even if no event has arrived yet.
        /// </summary>
        bool _dirty = true;
        /// <summary>
        /// Starts at zero, so the first Update both schedules the next poll and marks the screen
        /// dirty.
        /// </summary>
        float _nextRefresh;

        public override Selectable DefaultSelection => _cta;

        protected override void Build()
        {
            BuildHeader("Lobby", string.Empty);

            RectTransform players = MpUi.Card(Root, "Players", 96f, 220f, CardWidth, ListHeight);
            _count = UiKit.Text(players, string.Empty, 14, UiFont.Black, UiTheme.TextDim,
                TextAnchor.MiddleRight, 16f, "Count");
            UiFactory.Place(_count.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-32f, -24f), new Vector2(200f, 24f));
            // All MaxPlayers (8) rows are created here and start inactive. Refresh only toggles
            // and fills them.
            for (int i = 0; i < MaxPlayers; i++)
                _rows.Add(BuildRow(players, i));
            Stagger(players, new Vector2(-40f, 0f), 1f);

            // The right column starts at 96 + 860 + 40 = 996. Both the settings card and the
            // join-code card share this x.
            float right = 96f + CardWidth + HalfGap;
            const float settingsHeight = 440f;

            RectTransform settings = MpUi.Card(Root, "Match settings", right, 220f, HalfWidth, settingsHeight);
            const float fieldX = 300f;
            // 828 − 300 − 32 leaves each stepper 496 wide.
            const float fieldW = HalfWidth - fieldX - PanelPad;
            MpUi.RowLabel(settings, "Mode", 66f, 260f);
            // Every stepper reports a key and a direction to HostStep. Presses from anyone other
            // than the host in the lobby phase are dropped there.
            _modeStep = MpUi.Stepper(settings, fieldX, 66f, fieldW, d => HostStep("mode", d), "Mode");
            MpUi.RowLabel(settings, "Arena", 136f, 260f);
            _arenaStep = MpUi.Stepper(settings, fieldX, 136f, fieldW, d => HostStep("arena", d), "Arena");
            MpUi.RowLabel(settings, "Max players", 206f, 260f);
            _maxStep = MpUi.Stepper(settings, fieldX, 206f, fieldW, d => HostStep("max", d), "Max");
            MpUi.RowLabel(settings, "Kill limit", 276f, 260f);
            _killStep = MpUi.Stepper(settings, fieldX, 276f, fieldW, d => HostStep("kills", d), "Kills");
            MpUi.RowLabel(settings, "Time limit", 346f, 260f);
            _timeStep = MpUi.Stepper(settings, fieldX, 346f, fieldW, d => HostStep("time", d), "Time");

            _settingsNote = UiKit.Text(settings, string.Empty, 12, UiFont.Bold, UiTheme.TextMute,
                TextAnchor.MiddleLeft, 8f, "SettingsNote");
            UiKit.TopLeft(_settingsNote.rectTransform, PanelPad, SettingsNoteY, HalfWidth - PanelPad * 2, 24f);
            UiKit.FitLine(_settingsNote, 9);
            Stagger(settings, new Vector2(40f, 0f), 1f);

            // The settings card spans 220 to 660 (220 + 440), so the code card begins 20 below it.
            const float codeY = 680f;
            RectTransform card = MpUi.Card(Root, "Join code", right, codeY, HalfWidth, HalfHeight);
            // At 828 × 0.55 ≈ 455.4, the code text is split − 128 wide and the copy button sits at
            // split − 88, just past it.
            const float split = HalfWidth * 0.55f;

            _code = UiKit.Text(card, string.Empty, 40, UiFont.Black, UiTheme.Accent, TextAnchor.MiddleLeft, 8f, "Code");
            UiKit.TopLeft(_code.rectTransform, PanelPad, 54f, split - 128f, 64f);
            UiKit.FitLine(_code, 18);
            _copy = UiKit.Button(card, "COPY", ButtonStyle.Secondary, new Vector2(104f, 44f), CopyCode, 14, "Copy");
            UiKit.TopLeft(_copy.transform as RectTransform, split - 88f, 64f, 104f, 44f);
            // The label is cached so CopyCode and Refresh can change the button's text without
            // rebuilding it.
            _copyLabel = _copy.GetComponent<UiButtonFx>().label;
            _codeCaption = UiKit.Text(card, string.Empty, 13, UiFont.Bold, UiTheme.TextMute,
                TextAnchor.UpperLeft, 6f, "CodeCaption");
            UiKit.TopLeft(_codeCaption.rectTransform, PanelPad + 2f, 122f, split, 36f);
            UiKit.FitLine(_codeCaption, 9);

            _loadout = UiKit.Text(card, string.Empty, 15, UiFont.Bold, UiTheme.TextDim, TextAnchor.UpperRight, 4f, "Loadout");
            UiFactory.Place(_loadout.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-PanelPad, -HeadlineInset), new Vector2(HalfWidth * 0.40f - PanelPad, 24f));
            UiKit.FitLine(_loadout, 10);
            // The button is 828 × 0.40 − 32 = 299.2 wide, matching the loadout text above it. It
            // pushes the Armory screen on top of the lobby.
            UiFactory.Place(UiKit.Button(card, "CHANGE LOADOUT", ButtonStyle.Secondary, new Vector2(HalfWidth * 0.40f - PanelPad, 48f),
                () => Nav.Push(Nav.Armory, true), 15, "Armory").transform as RectTransform,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-PanelPad, 26f), new Vector2(HalfWidth * 0.40f - PanelPad, 48f));
            Stagger(card, new Vector2(40f, 0f), 1f);

            // Footer — Leave on the left, the call to action on the right.
            UiFactory.Place(UiKit.Button(Root, "LEAVE LOBBY", ButtonStyle.Ghost,
                new Vector2(FooterButtonWidth, FooterButtonHeight), Leave, 18, "Leave").transform as RectTransform,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(SafePadX, SafePadY), new Vector2(FooterButtonWidth, FooterButtonHeight));

            // READY is only the initial text. Refresh sets the label, interactable state and note
            // for host and client alike.
            _cta = BottomRightButton("READY", ButtonStyle.Primary, OnCta, CtaWidth);
            _ctaLabel = _cta.GetComponent<UiButtonFx>().label;
            _ctaNote = UiKit.Text(Root, string.Empty, 14, UiFont.Bold, UiTheme.TextMute,
                TextAnchor.LowerRight, 6f, "CtaNote");
            // The note's right edge is placed at −(82 + 340 + 34) = −456, which keeps it clear of
            // the CTA on its left.
            UiFactory.Place(_ctaNote.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-(SafePadX + CtaWidth + FooterGap), SafePadY + 2f), new Vector2(560f, 50f));
            UiKit.FitLine(_ctaNote, 10);
        }

        /// <summary>
        /// Row i's top is 62 + i × 70, and each row is 60 tall, leaving a 10 gap. The last row (i =
        /// 7) spans 552 to 612, which fits inside the 640 card.
        /// </summary>
        Row BuildRow(RectTransform card, int i)
        {
            var r = new Row();
            var panel = UiKit.Panel(card, UiTheme.PanelRaised, 10f, "Row" + i);
            r.Rt = panel.rectTransform;
            const float rowW = CardWidth - PanelPad * 2f;
            // The row is 860 − 64 = 796 wide, so the columns below must end within that.
            UiKit.TopLeft(r.Rt, PanelPad, ListFirstRowY + i * ListRowPitch, rowW, ListRowHeight);

            // Column geometry: pip, name, then the health columns — state, path, ping, kick.
            const float pipSize = 24f;
            r.Pip = UiKit.Sprite(r.Rt, UiTheme.Disc, Color.white, "Pip");
            // Centering the 24 pip in a 60 row gives a top of (60 − 24) / 2 = 18.
            UiKit.TopLeft(r.Pip.rectTransform, 20f, (ListRowHeight - pipSize) / 2f, pipSize, pipSize);

            const float nameX = 60f;
            const float nameW = 330f;
            r.Name = UiKit.Text(r.Rt, string.Empty, 22, UiFont.Black, UiTheme.Text, TextAnchor.MiddleLeft, 2f, "Name");
            UiKit.TopLeft(r.Name.rectTransform, nameX, 0f, nameW, ListRowHeight);
            UiKit.FitLine(r.Name, 12);

            // The columns run state at 398, path at 514 (398 + 116), ping at 602 (514 + 84 + 4)
            // and kick at 690. The kick button ends at 786, inside the 796 row.
            const float stateX = nameX + nameW + 8f;
            const float stateW = 116f;
            r.State = UiKit.Text(r.Rt, string.Empty, 14, UiFont.Black, UiTheme.Good, TextAnchor.MiddleLeft, 14f, "State");
            UiKit.TopLeft(r.State.rectTransform, stateX, 0f, stateW, ListRowHeight);
            UiKit.FitLine(r.State, 9);

            const float pathX = stateX + stateW;
            const float pathW = 84f;
            r.Path = UiKit.Text(r.Rt, string.Empty, 13, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleRight, 10f, "Path");
            UiKit.TopLeft(r.Path.rectTransform, pathX, 0f, pathW, ListRowHeight);
            UiKit.FitLine(r.Path, 8);

            const float pingX = pathX + pathW + 4f;
            const float pingW = 78f;
            r.Ping = UiKit.Text(r.Rt, string.Empty, 14, UiFont.Bold, UiTheme.TextDim, TextAnchor.MiddleRight, 6f, "Ping");
            UiKit.TopLeft(r.Ping.rectTransform, pingX, 0f, pingW, ListRowHeight);
            UiKit.FitLine(r.Ping, 9);

            // The lambda holds the Row object, not a client id. Kick reads ClientId at click time,
            // so it targets whoever the last Refresh put in that row.
            var captured = r;
            r.Kick = UiKit.Button(r.Rt, "KICK", ButtonStyle.Ghost, new Vector2(KickW, KickH), () => Kick(captured), 13, "Kick");
            UiKit.TopLeft(r.Kick.transform as RectTransform, pingX + pingW + 10f, (ListRowHeight - KickH) / 2f, KickW, KickH);

            // Rows stay hidden until Refresh finds a player for them.
            r.Rt.gameObject.SetActive(false);
            return r;
        }

        /// <summary>
        /// Subscribes only once, rebuilds the arena list and refreshes at once, so the screen never
        /// shows data left over from the previous visit.
        /// </summary>
        public override void OnShow()
        {
            if (!_subscribed)
            {
                _subscribed = true;
                NetEvents.LobbyChanged += MarkDirty;
            }

            _arenas.Clear();
            foreach (var a in Nav.App.Arenas.All)
                if (a.defense == null)
                    _arenas.Add(a);

            _dirty = true;
            Refresh();
        }

        public override void OnHide()
        {
            // The flag makes a second call, such as OnDestroy after OnHide, do nothing.
            if (!_subscribed)
                return;
            _subscribed = false;
            NetEvents.LobbyChanged -= MarkDirty;
        }

        /// <summary>
        /// Reusing OnHide keeps the static LobbyChanged event from holding a delegate into a
        /// destroyed screen.
        /// </summary>
        void OnDestroy() => OnHide();

        void MarkDirty() => _dirty = true;

        /// <inheritdoc/>
        public override bool HandleBack()
        {
            // Back leaves the session, not just the screen, and returns true so the press counts
            // as handled.
            Leave();
            return true;
        }

        void Leave()
        {
            // Popping only when this screen is on top keeps a leave from unwinding a screen that
            // has been pushed above it.
            NetSession.Current?.Leave();
            if (Nav.Top == this)
                Nav.PopTo(Nav.Multiplayer);
        }

        void Update()
        {
            // Ping moves without the host touching the replicated struct, so poll on a slow
            // cadence rather than only on events. Cheap: a handful of texts.
            if (Time.unscaledTime >= _nextRefresh)
            {
                // One second between forced refreshes, independent of time scale.
                _nextRefresh = Time.unscaledTime + 1f;
                _dirty = true;
            }

            if (!_dirty)
                return;
            Refresh();
        }

        void Refresh()
        {
            // Cleared first, so an event raised during this pass marks the screen for another
            // refresh.
            _dirty = false;

            NetSession session = NetSession.Current;
            NetMatchState match = session != null ? session.Match : null;
            // An offline or missing session leaves the lobby. The pop again happens only if this
            // screen is on top.
            if (session == null || session.Status == NetStatus.Offline)
            {
                // Torn down out from under the lobby — kicked, or the host closed it.
                if (Nav.Top == this)
                    Nav.PopTo(Nav.Multiplayer);
                return;
            }

            bool host = session.IsHost;
            var players = NetPlayer.All;

            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                bool used = i < players.Count;
                r.Rt.gameObject.SetActive(used);
                if (!used)
                    continue;

                NetPlayer p = players[i];
                r.ClientId = p.OwnerClientId;
                r.Pip.color = NetWorld.ColorFor(p.ColorIndex.Value);
                r.Name.text = p.Name + (p.IsLocal ? "  (YOU)" : string.Empty);

                // A player counts as in the match only when the phase has left Lobby and that
                // player is in the world.
                bool inMatch = match != null && match.CurrentPhase != NetPhase.Lobby && p.InWorld;
                // HOST wins first, then IN MATCH, then the ready flag. For example, a ready client
                // who has entered a running match reads IN MATCH.
                r.State.text = p.IsHostPlayer ? "HOST" : inMatch ? "IN MATCH" : p.Ready.Value ? "READY" : "NOT READY";
                r.State.color = p.IsHostPlayer ? UiTheme.Accent : (p.Ready.Value || inMatch) ? UiTheme.Good : UiTheme.TextMute;
                // The host has no ping to self; a dash reads better than 0 ms.
                r.Ping.text = p.IsHostPlayer ? "—" : p.PingMs.Value + " MS";
                r.Path.text = MpUi.PathText(p);
                UiTooltip.Attach(r.Path.rectTransform, UiTips.Path(p.LinkPath.Value));
                r.Path.color = MpUi.PathColor(p);

                // Only the host sees kick buttons, and never on its own row.
                r.Kick.gameObject.SetActive(host && !p.IsHostPlayer);
            }

            // Rows are already drawn, but the settings, code and count keep their old text. The
            // CTA is disabled until the match state arrives.
            if (match == null)
            {
                // Up but not yet replicated — show a neutral state instead of zeros.
                SetTitle("Lobby", "Connecting…");
                _cta.interactable = false;
                return;
            }

            var mode = NetModeCatalog.Get(match.Mode);
            // For example, "3 / 6 PLAYERS".
            _count.text = $"{players.Count} / {match.MaxPlayers.Value} PLAYERS";

            string transport = match.TransportName.Value.ToString();
            // An empty transport name is shown as LAN in the subtitle.
            SetTitle("Lobby", $"{mode.DisplayName}  ·  {MpUi.ArenaName(match.Arena)}  ·  {(transport.Length > 0 ? transport : "LAN")}");

            _modeStep.Value.text = mode.DisplayName.ToUpperInvariant();
            _arenaStep.Value.text = MpUi.ArenaName(match.Arena).ToUpperInvariant();
            _maxStep.Value.text = match.MaxPlayers.Value + " PLAYERS";
            _killStep.Value.text = MpUi.KillText(match.ScoreLimit.Value);
            _timeStep.Value.text = MpUi.TimeText(match.TimeLimit.Value);

            // Settings are editable only by the host during the lobby phase. CoopLimits runs after
            // SetSteppers, so whatever it sets on the kill and time steppers is not overwritten by
            // the blanket pass.
            bool editable = host && match.CurrentPhase == NetPhase.Lobby;
            SetSteppers(editable);
            HostScreen.CoopLimits(match.Mode, _killStep, _timeStep, editable);
            _settingsNote.text = host
                ? "EVERYONE SEES CHANGES LIVE  ·  A NEW MODE OR ARENA RESETS READY"
                : "SET BY THE HOST";

            // Headline by reach: online the code is shared, on LAN it is an address.
            bool online = MpUi.IsOnline(transport);
            string joinCode = session.JoinCode;
            // A missing code shows a dash, and the copy button is hidden for the same case further
            // down.
            _code.text = string.IsNullOrEmpty(joinCode) ? "—" : joinCode;
            // An online transport shows the code large (60) in the accent color. Otherwise the
            // text is 34 in plain color.
            if (online)
            {
                _code.fontSize = 60;
                _code.color = UiTheme.Accent;
                _codeCaption.text = "SHARE THIS CODE  ·  FRIENDS ENTER IT IN JOIN GAME";
            }
            else
            {
                _code.fontSize = 34;
                _code.color = UiTheme.Text;
                _codeCaption.text = "LAN ADDRESS  ·  OTHERS ON YOUR NETWORK ALSO SEE THIS GAME IN JOIN";
            }
            _copy.gameObject.SetActive(!string.IsNullOrEmpty(joinCode));
            // This keeps COPIED showing across refreshes until _copiedUntil passes.
            _copyLabel.text = Time.unscaledTime < _copiedUntil ? "COPIED" : "COPY";

            _loadout.text = "LOADOUT  " + LoadoutText();

            if (host)
            {
                // When starting is blocked, the note shows CanStart's reason in upper case, or
                // nothing if the reason is null.
                bool can = session.Host.CanStart(out string reason);
                _cta.interactable = can;
                _ctaLabel.text = match.CurrentPhase == NetPhase.Lobby ? "START MATCH" : "IN MATCH";
                _ctaNote.text = can
                    ? (players.Count < 2 ? "YOU CAN START ALONE TO WARM UP" : "EVERYONE IS READY")
                    : (reason ?? string.Empty).ToUpperInvariant();
            }
            else
            {
                bool ready = NetPlayer.Local != null && NetPlayer.Local.Ready.Value;
                // A client can toggle only while a local player exists and the phase is Lobby.
                _cta.interactable = NetPlayer.Local != null && match.CurrentPhase == NetPhase.Lobby;
                _ctaLabel.text = ready ? "NOT READY" : "READY";
                _ctaNote.text = match.CurrentPhase != NetPhase.Lobby
                    ? "MATCH IN PROGRESS · JOINING…"
                    : (ready ? "WAITING FOR THE HOST TO START" : "READY UP WHEN YOUR LOADOUT IS SET");
            }
        }

        /// <summary>
        /// Returns DEFAULT without a progression service. Otherwise it returns both weapon names
        /// joined by " + ", or whichever one is non-empty, or an empty string.
        /// </summary>
        static string LoadoutText()
        {
            if (ProgressionService.Current == null)
                return "DEFAULT";
            string primary = Name(ProgressionService.Current.GetLoadoutWeapon(WeaponSlot.Primary));
            string secondary = Name(ProgressionService.Current.GetLoadoutWeapon(WeaponSlot.Secondary));
            return (primary.Length > 0 && secondary.Length > 0 ? primary + " + " + secondary : primary + secondary).ToUpperInvariant();
        }

        static string Name(string id)
        {
            // Unknown or locked weapons give an empty name, so LoadoutText drops them.
            return WeaponRegistry.TryGet(id, out WeaponDefinition def) && MenuData.IsWeaponUnlocked(id) ? def.displayName : string.Empty;
        }

        /// <summary>
        /// Hides the prev and next arrows instead of disabling them, so the value text stays
        /// visible to everyone.
        /// </summary>
        void SetSteppers(bool editable)
        {
            UiStepper[] all = { _modeStep, _arenaStep, _maxStep, _killStep, _timeStep };
            foreach (UiStepper s in all)
            {
                s.Prev.gameObject.SetActive(editable);
                s.Next.gameObject.SetActive(editable);
            }
        }

        /// <summary>
        /// Wrap(−1, 5) = (−1 + 5) % 5 = 4, where a plain % would give −1. Wrap(5, 5) = 0. The count
        /// must be above zero.
        /// </summary>
        static int Wrap(int index, int count) => (index % count + count) % count;

        /// <summary>
        /// Repeats the host and lobby-phase check because it can be reached from a stepper press.
        /// Each branch fills only its own argument of ApplySettings and leaves the others at null,
        /// 0 or −1.
        /// </summary>
        void HostStep(string what, int d)
        {
            NetSession session = NetSession.Current;
            NetMatchState match = session != null ? session.Match : null;
            if (match == null || !session.IsHost || match.CurrentPhase != NetPhase.Lobby)
                return;
            NetHost host = session.Host;
            switch (what)
            {
                case "mode":
                    var modes = NetModeCatalog.All;
                    // If the current mode is not in the catalog, stepping starts from index 0.
                    int mi = 0;
                    for (int i = 0; i < modes.Count; i++)
                        if (modes[i].Id == match.Mode)
                            mi = i;
                    // Steps up to modes.Count times, skipping unavailable modes. For example, with
                    // three modes, current index 0 and d = +1, an unavailable index 1 lands on 2.
                    // If none is available, it ends back where it began and applies that mode.
                    for (int step = 0; step < modes.Count; step++)
                    {
                        mi = Wrap(mi + d, modes.Count);
                        if (modes[mi].Available)
                            break;
                    }
                    host.ApplySettings(modes[mi].Id, null, 0, -1, -1);
                    break;
                case "arena":
                    // FindIndex returns −1 for an arena not in the list, and Max turns that into
                    // 0.
                    int ai = Mathf.Max(0, _arenas.FindIndex(a => a.id == match.Arena));
                    // Step past anything the player hasn't unlocked.
                    for (int step = 0; step < _arenas.Count; step++)
                    {
                        ai = Wrap(ai + d, _arenas.Count);
                        if (MenuData.IsArenaUnlocked(_arenas[ai]))
                            break;
                    }
                    host.ApplySettings(null, _arenas[ai].id, 0, -1, -1);
                    break;
                case "max":
                    // The limit never drops below 2 or below the current head count, and never
                    // above 8. For example, with 5 players and a max of 6, pressing down gives 5,
                    // and pressing down again stays at 5.
                    int low = Mathf.Max(2, NetPlayer.All.Count);
                    host.ApplySettings(null, null, Mathf.Clamp(match.MaxPlayers.Value + d, low, MaxPlayers), -1, -1);
                    break;
                case "kills":
                    int ki = MpUi.IndexOf(MpUi.KillLimits, match.ScoreLimit.Value);
                    // The kill limit wraps around its preset list, so stepping past the last
                    // preset returns to the first.
                    ki = Wrap(ki + d, MpUi.KillLimits.Length);
                    host.ApplySettings(null, null, 0, MpUi.KillLimits[ki], -1);
                    break;
                case "time":
                    int ti = MpUi.IndexOf(MpUi.TimeLimits, match.TimeLimit.Value);
                    ti = Wrap(ti + d, MpUi.TimeLimits.Length);
                    host.ApplySettings(null, null, 0, -1, MpUi.TimeLimits[ti]);
                    break;
            }

            // Marks the screen dirty so the host sees its own change without waiting for the next
            // event or poll.
            _dirty = true;
        }

        void OnCta()
        {
            NetSession session = NetSession.Current;
            if (session == null || session.Match == null)
                return;

            if (session.IsHost)
            {
                // Rechecked here because the button's interactable state can be up to one refresh
                // old.
                if (!session.Host.CanStart(out _))
                    return;
                UiAudio.Play(UiSound.Start, 1f, 1f);
                session.Host.StartMatch();
            }
            else if (NetPlayer.Local != null)
            {
                // Sends the opposite of the replicated ready value. The label itself changes only
                // when a later refresh sees the new value.
                NetPlayer.Local.SendReady(!NetPlayer.Local.Ready.Value);
            }
        }

        void CopyCode()
        {
            // Does nothing while there is no session or the join code is empty.
            string code = NetSession.Current != null ? NetSession.Current.JoinCode : null;
            if (string.IsNullOrEmpty(code))
                return;
            GUIUtility.systemCopyBuffer = code;
            _copiedUntil = Time.unscaledTime + 1.5f;
            // Updates the label right away, and Refresh keeps it until _copiedUntil, 1.5 seconds
            // later.
            _copyLabel.text = "COPIED";
            _dirty = true;
        }

        void Kick(Row r)
        {
            NetSession session = NetSession.Current;
            // Acts only for the host, using the ClientId the row held at its last refresh.
            if (session != null && session.IsHost)
                session.Host.Kick(r.ClientId);
        }

        /// <summary>
        /// The widgets of one roster line plus the client id that Refresh last wrote into it. Kick
        /// uses that id.
        /// </summary>
        sealed class Row
        {
            public RectTransform Rt;
            public Image Pip;
            public Text Name;
            public Text State;
            public Text Path;
            public Text Ping;
            public Button Kick;
            /// <summary>
            /// Zero until Refresh first fills the row.
            /// </summary>
            public ulong ClientId;
        }

        // Layout geometry.
        const int MaxPlayers = 8;
        /// <summary>
        /// Card and row geometry. MaxPlayers, declared above, sets both the row count and the upper
        /// limit of the max-players stepper.
        /// </summary>
        const float CardWidth = 860f;
        const float HalfWidth = 828f;
        const float HalfGap = 40f;
        const float HalfHeight = 180f;
        const float ListHeight = 640f;
        const float ListFirstRowY = 62f;
        const float ListRowHeight = 60f;
        const float ListRowPitch = 70f;
        const float HeadlineInset = 62f;
        const float SettingsNoteY = 398f;
        const float PanelPad = 32f;
        const float KickW = 96f;
        const float KickH = 40f;
        const float FooterButtonWidth = 240f;
        const float FooterButtonHeight = 56f;
        const float CtaWidth = 340f;
        const float FooterGap = 34f;
        const float SafePadX = 82f;
        const float SafePadY = 68f;
    }
}
